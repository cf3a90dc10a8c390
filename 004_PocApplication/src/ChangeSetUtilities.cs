/*
 * Turns a JSON array of change sets into Change objects for Change.Execute. Each element must be
 * an object with an integer rev and an optional changeTables array. Each table entry names a table
 * and may carry addRows, modifyRows and deleteRows arrays, which become SqlForChange entries
 * appended in that order. GetParametersFromJObject converts each row's column values into typed
 * CLR values keyed by column name. One Change is produced per array element, in input order.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalbeRel;
using SQLite2Json;
using static JalbeRel.LoggingExtensions;
using SqlStatement = System.Collections.Generic.KeyValuePair<string, System.Array>;

namespace PocApplication
{
public static class ChangeSetUtilities
    {
        static ILogger Log = Logging.LoggerFactory.CreateLogger("ChangeSetUtilities");

        /// <summary>
        /// JArray.Parse throws unless the text is a JSON array; if any element is not an object the
        /// whole result is null rather than a partial list.
        /// </summary>
        public static List<Change> ParseChangeSetJson(string json)
        {
            var jsonArray = JArray.Parse(json);

            List<Change> changeSets = new List<Change>();

            foreach (var token in jsonArray)
            {
                if (!(token is JObject jsonObject))
                {
                    Log.Error("Unexpected JSON format");
                    return null;
                }

                Change changeSet = new Change();
                // rev must be present, since GetValue returns null for a missing key before
                // ToObject is called.
                changeSet.Rev = jsonObject.GetValue("rev").ToObject<int>();

                // Starts empty so a change set without changeTables still executes and only
                // advances user_version.
                changeSet.ChangeTables = new List<SqlForChange>();

                // A missing or non-array changeTables value leaves the change set empty.
                if (jsonObject.GetValue("changeTables") is JArray changeTables)
                {
                    foreach (var table in changeTables)
                    {
                        var changeTable = table as JObject;

                        var tableName = changeTable.GetValue("tableName").ToObject<string>();

                        // Within a table, inserts come before updates and deletes; Execute later
                        // runs them in exactly this order.
                        if (changeTable.TryGetValue("addRows", out var addRowsToken))
                        {
                            AddInserts(changeSet, tableName, addRowsToken);
                        }

                        if (changeTable.TryGetValue("modifyRows", out var modifyRowsToken))
                        {
                            AddUpdates(changeSet, tableName, modifyRowsToken);
                        }

                        if (changeTable.TryGetValue("deleteRows", out var deleteRowsToken))
                        {
                            AddDeletes(changeSet, tableName, deleteRowsToken);
                        }
                    }
                }

                changeSets.Add(changeSet);
            }

            return changeSets;
        }

        private static void AddDeletes(Change change, string table, JToken deleteRowsToken)
        {
            // An explicit JSON null for the rows key converts to a null object and is skipped.
            if (deleteRowsToken.ToObject<object>() == null)
            {
                return;
            }

            foreach (var arrayToken in deleteRowsToken as JArray)
            {
                (arrayToken as JObject).TryGetValue("pkRowData", out var pkRowToken);

                var rowPKParameters = new Dictionary<string, object>();
                GetParametersFromJObject(pkRowToken as JObject, rowPKParameters);

                var delete = new SqlForChange
                {
                    PrimaryKey = rowPKParameters,
                    SqlType = SqlStatementType.DELETE,
                    Table = table,
                };

                change.ChangeTables.Add(delete);
            }

        }

        /// <summary>
        /// nonPkRowData becomes the SET values and pkRowData the WHERE key of each UPDATE.
        /// </summary>
        private static void AddUpdates(Change change, string table, JToken modifyRowsToken)
        {
            if (modifyRowsToken.ToObject<object>() == null)
            {
                return;
            }
            foreach (var arrayToken in modifyRowsToken as JArray)
            {
                var rowObj = arrayToken as JObject;

                rowObj.TryGetValue("pkRowData", out var pkRowToken);
                rowObj.TryGetValue("nonPkRowData", out var rowToken);

                var rowNonPKParameters = new Dictionary<string, object>();
                var rowPKParameters = new Dictionary<string, object>();

                GetParametersFromJObject(pkRowToken as JObject, rowPKParameters);

                GetParametersFromJObject(rowToken as JObject, rowNonPKParameters);

                var update = new SqlForChange
                {
                    Parameters = rowNonPKParameters,
                    PrimaryKey = rowPKParameters,
                    SqlType = SqlStatementType.UPDATE,
                    Table = table,
                };

                change.ChangeTables.Add(update);
            }
        }

        /// <summary>
        /// Key and non-key values are merged into one dictionary, so a column present in both
        /// pkRowData and nonPkRowData makes Dictionary.Add throw.
        /// </summary>
        private static void AddInserts(Change change, string table, JToken addRowsToken)
        {
            if (addRowsToken.ToObject<object>() == null)
            {
                return;
            }

            foreach (var arrayToken in addRowsToken as JArray)
            {
                var rowObj = arrayToken as JObject;

                rowObj.TryGetValue("pkRowData", out var pkRowToken);
                rowObj.TryGetValue("nonPkRowData", out var rowToken);

                var rowParameters = new Dictionary<string, object>();

                GetParametersFromJObject(pkRowToken as JObject, rowParameters);
                GetParametersFromJObject(rowToken as JObject, rowParameters);

                var insert = new SqlForChange
                {
                    Parameters = rowParameters,
                    SqlType = SqlStatementType.INSERT,
                    Table = table,
                };

                change.ChangeTables.Add(insert);
            }

        }

        /// <summary>
        /// Adds one entry per property to the given dictionary; a column name already present
        /// throws.
        /// </summary>
        private static void GetParametersFromJObject(JObject rowObj, Dictionary<string, object> parameters)
        {
            foreach (var property in rowObj.Properties())
            {
                var columnName = property.Name;
                var jTokenValue = property.Value as JValue;

                // Example: {"id": 3, "price": 1.5, "note": null} gives id as long 3, price as
                // double 1.5 and note as null. Other JValue types are logged and left out, so that
                // column is absent from the generated SQL.
                switch (jTokenValue.Type)
                {
                    case JTokenType.Boolean:
                        parameters.Add(columnName, jTokenValue.ToObject<Boolean>());
                        break;
                    case JTokenType.Date:
                        parameters.Add(columnName, jTokenValue.ToObject<DateTime>());
                        break;
                    case JTokenType.Float:
                        parameters.Add(columnName, jTokenValue.ToObject<double>());
                        break;
                    case JTokenType.Integer:
                        parameters.Add(columnName, jTokenValue.ToObject<long>());
                        break;
                    case JTokenType.Null:
                        parameters.Add(columnName, null);
                        break;
                    case JTokenType.String:
                        parameters.Add(columnName, jTokenValue.ToObject<String>());

                        break;
                    case JTokenType.TimeSpan:
                        parameters.Add(columnName, jTokenValue.ToObject<TimeSpan>());
                        break;
                    default:
                        Log.Error("Property " + columnName + " has unexpected type.");
                        break;
                }
            }
        }
        }
}
