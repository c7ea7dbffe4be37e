using System.Collections.Generic;
using Encore.DAL.Interface;
using Encore.DataContainers.Entity;
using Encore.DI;

namespace Encore.BL.Infrastructure
{
    /// <summary>
    /// The application's configuration as companies have stored it.
    /// </summary>
    public class AppConfigFacade
    {
        private readonly IAppConfigDataAccess _dal = (IAppConfigDataAccess)DIContext.GetObject("AppConfigDataAccess");

        public static AppConfigFacade Factory()
        {
            return new AppConfigFacade();
        }

        /// <summary>
        /// The stored values of the given settings for the company, each with the level it is stored at.
        /// </summary>
        public EntitySettings GetEntitySettingsInEffectForCompany(List<EntitySettingDefinition.SettingDefinition> settingDefinitions, int companyID)
        {
            return _dal.GetEntitySettings(settingDefinitions, companyID);
        }
    }
}
