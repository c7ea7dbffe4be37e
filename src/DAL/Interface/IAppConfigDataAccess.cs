using System.Collections.Generic;
using Encore.DataContainers.Entity;

namespace Encore.DAL.Interface
{
    /// <summary>
    /// The settings that companies store.
    /// </summary>
    public interface IAppConfigDataAccess
    {
        /// <summary>The company's stored values of the given settings, with the level each is stored at.</summary>
        EntitySettings GetEntitySettings(IEnumerable<EntitySettingDefinition.SettingDefinition> settingDefinitions, int companyID);
    }
}
