/*
 * Defines which IDCards columns carry which TSUpdateEffectModes value. GetIdCardFieldDefinition
 * builds that table as a list of FieldDefinitionModel entries, one per column, all with the same
 * table name. The class keeps no state, so each call starts from nothing.
 */
using System.Collections.Generic;

namespace RENBETIX.TService.BusinessLayer.Helper
{
    using global::TService;

    /// <summary>
    /// One table entry: a column named by table and field, and the effect mode a change to that
    /// column is given.
    /// </summary>
    public class FieldDefinitionModel
    {
        public string TableName { get; set; }

        public string FieldName { get; set; }

        public TSUpdateEffectModes UpdateEffectMode { get; set; }
    }

    /// <summary>
    /// Static holder for field tables; GetIdCardFieldDefinition is its only member.
    /// </summary>
    public class FieldDefinitions
    {
        

        /// <summary>
        /// Erstellt eine Liste von FieldDefinition, die definieren mit welchem UpdateEffectMode eine IDCard aktualisiert werden soll.
        /// </summary>
        public static List<FieldDefinitionModel> GetIdCardFieldDefinition()
        {
            // Shared by all twenty entries, so the list never names another table.
            string tableName = "IDCards";
            // A new list is built on every call, so a caller that edits the result does not change
            // what later calls return.
            var fields = new List<FieldDefinitionModel>();
            // The eleven entries from EnabledTGroups to UId all map to Validity.
            fields.Add(new FieldDefinitionModel() { TableName = tableName, FieldName = "EnabledTGroups", UpdateEffectMode = TSUpdateEffectModes.Validity });
            fields.Add(new FieldDefinitionModel() { TableName = tableName, FieldName = "ValidFromDate", UpdateEffectMode = TSUpdateEffectModes.Validity });
            fields.Add(new FieldDefinitionModel() { TableName = tableName, FieldName = "ValidToDate", UpdateEffectMode = TSUpdateEffectModes.Validity });
            fields.Add(new FieldDefinitionModel() { TableName = tableName, FieldName = "Disabled", UpdateEffectMode = TSUpdateEffectModes.Validity });
            fields.Add(new FieldDefinitionModel() { TableName = tableName, FieldName = "Pin", UpdateEffectMode = TSUpdateEffectModes.Validity });
            fields.Add(new FieldDefinitionModel() { TableName = tableName, FieldName = "PermKeyInfo", UpdateEffectMode = TSUpdateEffectModes.Validity });
            fields.Add(new FieldDefinitionModel() { TableName = tableName, FieldName = "PermKeyOfficial", UpdateEffectMode = TSUpdateEffectModes.Validity });
            fields.Add(new FieldDefinitionModel() { TableName = tableName, FieldName = "PermKeySel", UpdateEffectMode = TSUpdateEffectModes.Validity });
            fields.Add(new FieldDefinitionModel() { TableName = tableName, FieldName = "PermKeyProject", UpdateEffectMode = TSUpdateEffectModes.Validity });
            fields.Add(new FieldDefinitionModel() { TableName = tableName, FieldName = "PermKeyExtended", UpdateEffectMode = TSUpdateEffectModes.Validity });
            fields.Add(new FieldDefinitionModel() { TableName = tableName, FieldName = "UId", UpdateEffectMode = TSUpdateEffectModes.Validity });
            // AccountTime is the one entry with None, so it is listed with that mode rather than
            // left out.
            fields.Add(new FieldDefinitionModel() { TableName = tableName, FieldName = "AccountTime", UpdateEffectMode = TSUpdateEffectModes.None });
            // Account1 to Account5 form a run of five entries, each mapped to AccountInfo.
            fields.Add(new FieldDefinitionModel() { TableName = tableName, FieldName = "Account1", UpdateEffectMode = TSUpdateEffectModes.AccountInfo });
            fields.Add(new FieldDefinitionModel() { TableName = tableName, FieldName = "Account2", UpdateEffectMode = TSUpdateEffectModes.AccountInfo });
            fields.Add(new FieldDefinitionModel() { TableName = tableName, FieldName = "Account3", UpdateEffectMode = TSUpdateEffectModes.AccountInfo });
            fields.Add(new FieldDefinitionModel() { TableName = tableName, FieldName = "Account4", UpdateEffectMode = TSUpdateEffectModes.AccountInfo });
            fields.Add(new FieldDefinitionModel() { TableName = tableName, FieldName = "Account5", UpdateEffectMode = TSUpdateEffectModes.AccountInfo });
            // GPresenceState and GLastPresenceChange are the two Presence entries.
            fields.Add(new FieldDefinitionModel() { TableName = tableName, FieldName = "GPresenceState", UpdateEffectMode = TSUpdateEffectModes.Presence });
            fields.Add(new FieldDefinitionModel() { TableName = tableName, FieldName = "GLastPresenceChange", UpdateEffectMode = TSUpdateEffectModes.Presence });
            // The only AccessControl entry and the last in the list; insertion order is the order
            // callers see.
            fields.Add(new FieldDefinitionModel() { TableName = tableName, FieldName = "AccessProfile", UpdateEffectMode = TSUpdateEffectModes.AccessControl });

            return fields;
        }

    }
}
