/*
 * Applies a client-sent JSON transaction to the SQLite database as one unit.
 * ExecuteJsonTransaction first copies each existing object's stored versionStamp into the JSON. It
 * then opens a database transaction, replaces every negative temporary id with a newly allocated
 * one, and sends each commandList entry to a handler for its action; each handler writes rows
 * stamped with the request's timestamp. Handlers take object bodies from objectList through
 * PreProcessCommand, and table and column names from RestEntityDefinition. The rewritten JSON is
 * recorded through the TransactionTracker inside the same transaction, which commits only if every
 * step succeeds and otherwise rolls back and rethrows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JalbeRel;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace SQLite2Json
{
    public class JsonTransactionUtilities
    {
        /// <summary>
        /// Returns the map from temporary to real ids and a version stamp for each created or
        /// modified object. Created objects are keyed by the temporary id the client sent, so the
        /// caller can match them to its own objects.
        /// </summary>
        public static async Task<JsonTransactionResult> ExecuteJsonTransaction(
            ISQLite2JsonDb db,
            RestEntityDefinition entitiesDef,
            string json,
            string url,
            bool isBeta)
        {
            var Log = Logging.LoggerFactory.CreateLogger<JsonTransactionUtilities>();

            var result = new JsonTransactionResult();
            // Malformed JSON throws here, before any connection or transaction is opened, so there
            // is nothing to roll back.
            var transObj = JObject.Parse(json);

            //We need to fetch the version stamps before saving but then set them after
            await SetVersionStamps(transObj, entitiesDef, db); //server objects get loaded to get this

            // Id allocation, every row write and the tracker entry below all take trans, so they
            // commit or roll back together.
            var c = db.GetConnection();
            var trans = c.BeginTransaction();
            try
            {
                //Now process each command, storing the created entities (from the creates in the command list) which we'll nee later when setting the version stamps
                result.NewIds = new Dictionary<long, long>();
                var reverseIds = new Dictionary<long, long>();

                // This runs after SetVersionStamps, so AddVersionStamp still saw the negative ids
                // and skipped them. The ids are rewritten in place, so commandList and objectList
                // carry the same real ids, which PreProcessCommand relies on to match a command to
                // its body.
                await SetNewIds(transObj, db, trans, result.NewIds, reverseIds); //replace any temp ids

                var cmds = transObj["commandList"] as JArray;
                var objectList = transObj["objectList"] as JArray;

                // This one value becomes the versionStamp of every row written in this request and
                // of every entry in result.VersionStamps.
                var timestamp = transObj["timestamp"].Value<DateTime>();

                result.VersionStamps = new Dictionary<long, DateTime>();
                // Commands run in array order, so a command can refer to an object that an earlier
                // Create in the same list inserted.
                foreach (var cmd in cmds)
                {
                    var resultId = await ProcessCommand(cmd as JObject, objectList, db, entitiesDef, trans, timestamp);

                    //Save version stamps for any objects created for the return result
                    if (resultId != null)
                    {
                        var rId = long.Parse(resultId);
                        //A version stamp is saved with every temporary id that we get created -- we need to set a new version stamp for this so overwrite the version stamps dictionary
                        if (reverseIds.TryGetValue(rId, out long originalId))
                        {
                            // Example: SetNewIds mapped -3 to 57, and a Create returns "57".
                            // reverseIds[57] is -3, so the stamp is stored under -3, the id the
                            // client knows.
                            result.VersionStamps[originalId] = timestamp;
                        }
                        else
                        {
                            // An existing object keeps its own id; for example, a Modify of 12
                            // stores its stamp under 12. Delete and relationship commands return
                            // null and get no entry.
                            result.VersionStamps[rId] = timestamp;
                        }
                    }
                }

                // Writes dates as UTC with milliseconds and a trailing Z. The recorded text holds
                // the real ids and the fetched version stamps already written into transObj.
                var iso = new IsoDateTimeConverter { DateTimeFormat = "yyyy-MM-ddTHH:mm:ss.fffZ", DateTimeStyles = System.Globalization.DateTimeStyles.AssumeUniversal };
                var forLogging = transObj.ToString(Newtonsoft.Json.Formatting.Indented, iso);

                result.Json = forLogging;
                // Passing trans means the log entry exists only if the data changes commit with
                // it.
                await db.TransactionTracker.AddChange(url, forLogging, db.LastId, isBeta, trans);

                trans.Commit();
            }
            catch (Exception)
            {
                // This is reached on any failure in the try block: a non-numeric id, an unknown
                // action, a missing entity definition or a database error. Everything written so
                // far, including allocated ids, is undone before the exception goes to the caller.
                Log.Warn("Rolling back transaction due to error");
                trans.Rollback();
                throw;
            }
            finally
            {
                trans.Dispose();
            }

            return result;
        }
   
        /// <summary>
        /// Only Create and Modify return an id; the other actions leave it null, so they add no
        /// version stamp. An unknown action throws, which rolls back the whole transaction.
        /// </summary>
        private static async Task<string> ProcessCommand(JObject command, JArray objectList, ISQLite2JsonDb db, RestEntityDefinition entitiesDef, ISQLite2JsonDbTransaction trans, DateTime timestamp)
        {
            var action = command.Value<string>("action");
            string id = null;

            switch (action)
            {
                case "Create":
                    id = await ProcessCreate(command, objectList, db, entitiesDef, trans, timestamp);
                    break;

                case "Modify":
                    id = await ProcessModify(command, objectList, db, entitiesDef, trans, timestamp);
                    break;

                case "Delete":
                    await ProcessDelete(command, objectList, db, entitiesDef, trans, timestamp);
                    break;

                case "SetChild":
                    await ProcessSetChild(command, objectList, db, entitiesDef, trans, timestamp);
                    break;

                case "AddRelationship":
                    await ProcessAddRelationShip(command, objectList, db, entitiesDef, trans, timestamp);
                    break;

                case "RemoveRelationship":
                    await ProcessRemoveRelationShip(command, objectList, db, entitiesDef, trans, timestamp);
                    break;

                default:
                    throw new InvalidOperationException("Invalid action: " + action);
            }

            return id;
        }

        /// <summary>
        /// Takes the object's body JSON from objectList and maps it onto the entity's table. It
        /// then overwrites id and versionStamp, so the real id and the request timestamp win over
        /// any values in the body.
        /// </summary>
        private static async Task<string> ProcessCreate(JObject command, JArray objectList, ISQLite2JsonDb db, RestEntityDefinition entitiesDef, ISQLite2JsonDbTransaction trans, DateTime timestamp)
        {
            PreProcessCommand(command, objectList, out string id, out string objectClass, out string json);

            var defEntity = entitiesDef.GetEntity(objectClass);
            if (defEntity == null)
            {
                throw new InvalidOperationException("No entity defined");
            }

            var entity = new SQLite2JsonObject(defEntity.Table, json);
            entity["id"] = long.Parse(id);
            entity["versionStamp"] = timestamp;

            await db.Save(trans, entity);

            return id;
        }

        /// <summary>
        /// Works the same way as ProcessCreate but calls Update, so the row with this id must
        /// already exist.
        /// </summary>
        private static async Task<string> ProcessModify(JObject command, JArray objectList, ISQLite2JsonDb db, RestEntityDefinition entitiesDef, ISQLite2JsonDbTransaction trans, DateTime timestamp)
        {
            PreProcessCommand(command, objectList, out string id, out string objectClass, out string json);

            var defEntity = entitiesDef.GetEntity(objectClass);
            if (defEntity == null)
            {
                throw new InvalidOperationException("No entity defined");
            }

            var entity = new SQLite2JsonObject(defEntity.Table, json);
            entity["id"] = long.Parse(id);
            entity["versionStamp"] = timestamp;

            await db.Update(trans, entity);

            return id;
        }

        /// <summary>
        /// Deletes by id alone and ignores the body JSON. The row is removed from the table mapped
        /// to the object's class.
        /// </summary>
        private static async Task ProcessDelete(JObject command, JArray objectList, ISQLite2JsonDb db, RestEntityDefinition entitiesDef, ISQLite2JsonDbTransaction trans, DateTime timestamp)
        {
            PreProcessCommand(command, objectList, out string id, out string objectClass, out string json);

            var defEntity = entitiesDef.GetEntity(objectClass);
            if (defEntity == null)
            {
                throw new InvalidOperationException("No entity defined");
            }

            await db.ExecuteNonQuery(trans, "DELETE FROM " + defEntity.Table + " WHERE id = @Id", "@Id", long.Parse(id));
        }

        //All setChild does is save the (child and container) objects --
        private static async Task ProcessSetChild(JObject command, JArray objectList, ISQLite2JsonDb db, RestEntityDefinition entitiesDef, ISQLite2JsonDbTransaction trans, DateTime timestamp)
        {
            await ProcessAddRelationShip(command, objectList, db, entitiesDef, trans, timestamp);
        }

        /// <summary>
        /// The link column sits on one of two rows, chosen by MapToChildColumn. Example: parent 5,
        /// child 9, column parentId. If it is true, row 9 in the child's table gets parentId = 5.
        /// If it is false, row 5 in the parent entity's table gets parentId = 9.
        /// </summary>
        private static async Task ProcessAddRelationShip(JObject command, JArray objectList, ISQLite2JsonDb db, RestEntityDefinition entitiesDef, ISQLite2JsonDbTransaction trans, DateTime timestamp)
        {
            PreProcessCommand(command, objectList, out string id, out string objectClass, out string json);

            var childObject = command.TryGetValue("childObject", out var o) ? o as JObject : null;
            string childObjectId = childObject != null && childObject.TryGetValue("id", out var p) ? p.Value<string>() : null;

            var relationshipName = command.Value<string>("relationshipName");

            var defEntity = entitiesDef.GetEntity(objectClass);
            if (defEntity == null)
            {
                throw new InvalidOperationException("No entity defined");
            }

            // relationshipName must name a child of the parent's entity definition; otherwise this
            // throws and the transaction rolls back.
            var defEntityChild = defEntity.Children.Where(x => x.Name == relationshipName).FirstOrDefault();

            if (defEntityChild == null)
            {
                throw new InvalidOperationException("No child entity defined for relationshipName: " + relationshipName);
            }

            var childColumn = defEntityChild.Column;
            var table = defEntityChild.MapToChildColumn ? defEntityChild.Table : defEntity.Table;

            var parentId = id != null ? new long?(long.Parse(id)) : default(long?);
            var childId = childObjectId != null ? new long?(long.Parse(childObjectId)) : default(long?);

            var containerId = defEntityChild.MapToChildColumn ? parentId : childId;
            var objId = defEntityChild.MapToChildColumn ? childId : parentId;
            // .Value throws when the chosen id is absent. For example, with MapToChildColumn set
            // and no childObject, the child id is null.
            var objIdValue = objId.Value;

            // The row is built without the body JSON, so only the link column, id and versionStamp
            // go to Update.
            var entity = new SQLite2JsonObject(table);
            entity[childColumn] = containerId;
            entity["id"] = objIdValue;
            entity["versionStamp"] = timestamp;

            await db.Update(trans, entity);
        }

        /// <summary>
        /// Reverses ProcessAddRelationShip by setting the same link column on the same row to null.
        /// Here both object and childObject must be present, and the entity is found only if the
        /// parent class declares this relationship name.
        /// </summary>
        private static async Task ProcessRemoveRelationShip(JObject command, JArray objectList, ISQLite2JsonDb db, RestEntityDefinition entitiesDef, ISQLite2JsonDbTransaction trans, DateTime timestamp)
        {
            var parentObj = command["object"] as JObject;
            var parentId = parentObj.Value<string>("id");
            var parentObjectClass = parentObj.Value<string>("objectClass");

            var childObj = command["childObject"] as JObject;
            var childObjectId = childObj.Value<string>("id");
            var childObjectClass = childObj.Value<string>("objectClass");

            var relationshipName = command.Value<string>("relationshipName");

            var defEntity = entitiesDef.Entities.Where(x => x.Name == parentObjectClass && x.RelationshipNames.Contains(relationshipName)).FirstOrDefault();
            if (defEntity == null)
            {
                throw new InvalidOperationException("No entity defined");
            }

            var defEntityChild = defEntity.Children.Where(x => x.Name == relationshipName).FirstOrDefault();

            if (defEntityChild == null)
            {
                throw new InvalidOperationException("No child entity defined");
            }

            var childColumn = defEntityChild.Column;
            var table = defEntityChild.MapToChildColumn ? defEntityChild.Table : defEntity.Table;

            // With MapToChildColumn the child's row loses its link; otherwise the parent's row
            // loses it.
            var objIdValue = long.Parse(defEntityChild.MapToChildColumn ? childObjectId : parentId);

            var entity = new SQLite2JsonObject(table);
            entity[childColumn] = null;
            entity["id"] = objIdValue;
            entity["versionStamp"] = timestamp;

            await db.Update(trans, entity);
        }

        /// <summary>
        /// Takes id and objectClass from the command's object. The json output is the json string
        /// of the first objectList entry whose id and objectClass both match, or null when there is
        /// no match or no objectList.
        /// </summary>
        private static void PreProcessCommand(JObject command, JArray objectList, out string id, out string objectClass, out string json)
        {
            var commandObj = command["object"] as JObject;
            var theId = commandObj.Value<string>("id");
            var theObjectClass = commandObj.Value<string>("objectClass");

            if (objectList != null)
            {
                json = objectList.Where(o => o.Value<string>("id") == theId && o.Value<string>("objectClass") == theObjectClass).Select(o => o.Value<string>("json")).FirstOrDefault();
            }
            else
            {
                json = null;
            }

            id = theId;
            objectClass = theObjectClass;
        }

        /// <summary>
        /// Runs before the database transaction and before SetNewIds. It visits the object and
        /// childObject of each command, then every objectList entry not flagged as new, and writes
        /// stored stamps into the request JSON in place.
        /// </summary>
        private static async Task SetVersionStamps(JObject transObj, RestEntityDefinition entitiesDef, ISQLite2JsonDb db)
        {
            var cmds = transObj["commandList"] as JArray;
            var objectList = transObj["objectList"] as JArray;

            foreach (var t in cmds)
            {
                var cmd = t as JObject;
                var cmdObject = cmd["object"] as JObject;
                var childObjectProp = cmd["childObject"] as JObject;

                if (cmdObject != null)
                {
                    await AddVersionStamp(cmdObject, entitiesDef, db);
                }

                if (childObjectProp != null)
                {
                    await AddVersionStamp(childObjectProp, entitiesDef, db);
                }
            }

            foreach (var x in objectList)
            {
                var o = x as JObject;
                if (o != null)
                {
                    var newObject = false;
                    if (o.TryGetValue("newObject", out var p))
                    {
                        newObject = p.Value<bool>();
                    }

                    // An entry with newObject true has no stored row yet, so there is no stamp to
                    // fetch.
                    if (!newObject)
                    {
                        await AddVersionStamp(o, entitiesDef, db);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the stored versionStamp into objectProp. Any lookup or parse failure only logs a
        /// warning and leaves the object unchanged, so a missing stamp never stops the transaction.
        /// </summary>
        private static async Task AddVersionStamp(JObject objectProp, RestEntityDefinition entitiesDef, ISQLite2JsonDb db)
        {
            var Log = Logging.LoggerFactory.CreateLogger<JsonTransactionUtilities>();

            try
            {
                var id = long.Parse(objectProp.Value<string>("id"));
                // Negative ids are temporary client ids that have no row yet.
                if (id < 0)
                { //no need to populate a version stamp for objects that are created in this request -- bit of a hack but saves extra db calls
                    return;
                }

                var objectClass = objectProp.Value<string>("objectClass");
                // The first entity whose name matches gives the table.
                var table = entitiesDef.Entities.Where(x => x.Name == objectClass).Select(x => x.Table).FirstOrDefault();

                if (table == null)
                {
                    Log.Warn("Couldn't find object class " + objectClass + " in rest entities");
                    return;
                }

                SQLite2JsonObject row;
                try
                {
                    // A null column type means the table has no versionStamp column; such objects
                    // are skipped silently.
                    if (db.GetTypeForTableAndColumn(table, "versionStamp") != null)
                    {
                        row = (await db.ExecuteQuery(table, $"SELECT versionStamp FROM {table} WHERE id = @Id",
                        "@Id", id)).FirstOrDefault();
                    }
                    else
                    {
                        //table has no versionStamp
                        return;
                    }
                }
                catch (Exception)
                {
                    Log.Warn("Couldn't find version stamp for table " + table);
                    return;

                }

                // row is null when no row has this id, for example when it was already deleted.
                if (row == null)
                {
                    Log.Warn("Couldn't find existing object " + objectClass + " " + id);
                    return;
                }

                var versionStamp = (DateTime)row["VersionStamp"];

                if (versionStamp.Kind == DateTimeKind.Utc || versionStamp.Kind == DateTimeKind.Unspecified)
                {
                    objectProp["versionStamp"] = versionStamp;
                }
                else
                {
                    objectProp["versionStamp"] = versionStamp;
                }
            }
            catch (Exception ex)
            {
                Log.Warn("SetVersionStamps: Error parsing JSON", ex);
            }
        }


        //Sets new ids for creates and modifies of the transaction (where the client makes up the ids)
        private static async Task SetNewIds(JToken t, ISQLite2JsonDb db, ISQLite2JsonDbTransaction trans, Dictionary<long, long> ids = null, Dictionary<long, long> reverseIds = null)
        {
            // The top-level call passes both dictionaries, and recursive calls pass the same
            // instances, so each temporary id gets one real id across the whole document.
            if (ids == null)
            {
                ids = new Dictionary<long, long>();
            }

            if (reverseIds == null)
            {
                reverseIds = new Dictionary<long, long>();
            }

            // Walks the token tree depth first. Every property named id at any depth is handled,
            // including ids inside objectList entries and nested childObject values.
            foreach (var child in t.Children())
            {
                var prop = child as JProperty;
                if (prop == null)
                {
                    await SetNewIds(child, db, trans, ids, reverseIds);
                    continue;
                }

                if (prop.Name != "id")
                {
                    await SetNewIds(prop.Value, db, trans, ids, reverseIds);
                    continue;
                }

                var token = prop.Value;
                // Accepts an integer or a numeric string. A non-numeric string throws
                // FormatException, which aborts the transaction.
                var id = token.Type == JTokenType.Integer ? token.ToObject<long>() : long.Parse(token.ToObject<string>());

                if (id >= 0)
                { //only negative (temporary) ids are processed
                    continue;
                }

                // A repeat of a temporary id reuses the id it already got, so references across
                // commands stay consistent.
                if (ids.TryGetValue(id, out long newId))
                {
                    prop.Value = newId.ToString();
                    continue;
                }

                //get new ids from the autoinc table.
                var nextId = await db.GetId(trans);

                // Example: -3 arrives and GetId returns 57. The property becomes the string "57",
                // ids[-3] = 57 and reverseIds[57] = -3. The replacement is always a string, even
                // when the original was an integer.
                prop.Value = nextId.ToString();
                ids[id] = nextId;
                reverseIds[nextId] = id;
            }
        }
    }
}
