/*
 * Gathers a company's stored values for the requested settings from the EntitySetting table. It
 * runs one query per definition and adds every matching row, so a setting with no row contributes
 * nothing and a setting stored at several levels contributes several entries.
 */
using System;
using System.Collections.Generic;
using Encore.DAL.Interface;
using Encore.DataContainers.Entity;

namespace Encore.DAL.Sqlite
{
    public class AppConfigDataAccess : SqliteDataAccess, IAppConfigDataAccess
    {
        public EntitySettings GetEntitySettings(IEnumerable<EntitySettingDefinition.SettingDefinition> settingDefinitions, int companyID)
        {
            EntitySettings settings = new EntitySettings();
            foreach (EntitySettingDefinition.SettingDefinition definition in settingDefinitions)
            {
                // The Level text must equal an EntityHierarchyLevel name exactly, or Enum.Parse
                // throws.
                settings.AddRange(ReadRows("SELECT Level, Value FROM EntitySetting WHERE CompanyID = @companyID AND Name = @name",
                                           reader => new EntitySetting(definition, (EntityHierarchyLevel)Enum.Parse(typeof(EntityHierarchyLevel), reader.GetString(0)), reader.GetString(1)),
                                           ("@companyID", companyID), ("@name", definition.Name)));
            }
            return settings;
        }
    }
}
