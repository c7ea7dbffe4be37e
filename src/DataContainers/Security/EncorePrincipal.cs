using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;

namespace Encore.DataContainers.Security
{
    public enum EncoreRoleType
    {
        Administrator,
        Physician,
        Clinician
    }

    public enum OfficeTypes
    {
        Clinic,
        HomecareProvider
    }

    /// <summary>
    /// The level of the organisation at which a patient's record is kept.
    /// </summary>
    public enum AccessLevelTypes
    {
        Company,
        HomecareProvider,
        Patient
    }

    /// <summary>
    /// The signed-in user: the company and office that the user works for.
    /// </summary>
    public class EncoreIdentity : IIdentity
    {
        public EncoreIdentity(string name, int companyId, OfficeTypes officeType)
        {
            Name = name;
            CompanyId = companyId;
            OfficeType = officeType;
        }

        public string Name { get; }

        public int CompanyId { get; }

        public OfficeTypes OfficeType { get; }

        public string AuthenticationType
        {
            get { return "Encore"; }
        }

        public bool IsAuthenticated
        {
            get { return true; }
        }
    }

    /// <summary>
    /// The signed-in user with the roles the user holds.
    /// </summary>
    public class EncorePrincipal : IPrincipal
    {
        private readonly HashSet<EncoreRoleType> _roles;

        public EncorePrincipal(EncoreIdentity identity, params EncoreRoleType[] roles)
        {
            EncoreIdentity = identity;
            _roles = new HashSet<EncoreRoleType>(roles);
        }

        public EncoreIdentity EncoreIdentity { get; }

        public IIdentity Identity
        {
            get { return EncoreIdentity; }
        }

        public bool IsInRole(EncoreRoleType role)
        {
            return _roles.Contains(role);
        }

        public bool IsInRole(string role)
        {
            return _roles.Any(held => held.ToString() == role);
        }
    }
}
