/*
 * Routes each request from the embedded web interface to a local handler, the local database or
 * the remote server, based on the first segment of the resource path and the HTTP-style verb. The
 * constructor only builds handler objects. CreatePreLoginResourceHandlers and
 * CreatePostLoginResourceHandlers register them in per-verb dictionaries, and the post-login step
 * also loads the interface and entity definitions and checks the minimum app version.
 * HandleJavaScriptRequest lets the loaded interface definition answer, queue or forward the
 * request first, and falls back to the dictionaries otherwise. Bodies carrying a commandList or
 * objectList run as local transactions and trigger a change send.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SQLite2Json;
using JalbeRel;
using PocApplication.GetHandlers;
using PocApplication.PostHandlers;
using PocApplication.PutHandlers;
using PocApplication.Rest;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Preferences;
using PocApplication.Serialization;
using Utilities;

namespace PocApplication
{
    /// <summary>
    /// Owns the handler instances it creates, but Dispose releases only the operating-mode and
    /// network handlers.
    /// </summary>
    internal class PocJSResourceRequestHandler : IDisposable
    {
        private readonly ILogger Log = Logging.CreateLogger<PocJSResourceRequestHandler>();

        /// <summary>
        /// Shared shape of every registered handler. The resource is passed as received, and value
        /// is the body after this class has unescaped it: once for GET, three times for other
        /// verbs.
        /// </summary>
        public delegate Task<JavaScriptRequestResponse> JavaScriptRequestHandler(
            string resource,
            ResourceType type,
            string value = null);
        
        /// <summary>
        /// Transaction response model for assigned version stamps.
        /// </summary>
        public class TransactionResponse
        {
            /// <summary>
            /// Keys and values are the string forms of the transaction result's NewIds entries, so
            /// the JSON sent back keys ids by text.
            /// </summary>
            public Dictionary<string, string> assignedIds { get; set; }
            public Dictionary<string, DateTime> versionStamps { get; set; }

            /// <summary>
            /// Used only for logging. Both dictionaries must be set, because their Values are read
            /// without a null check. Stamps use the round-trip "o" format, so the full precision
            /// and kind of each DateTime appear in the log.
            /// </summary>
            public override string ToString()
            {
                var sb = new System.Text.StringBuilder();
                sb.Append(" New IDs: " + String.Join(", ",assignedIds.Values.ToArray()));
                sb.Append(System.Environment.NewLine);
                var stamps = versionStamps.Values.Select(x => x.ToString("o"));
                sb.Append(" Version Stamps: " + String.Join(", ",stamps));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Handler fields are created once in the constructor and outlive ClearResourceHandlers, so
        /// registering again reuses the same instances and their state.
        /// </summary>
        private GetHandlers.LoginGetHandler loginGetHandler;
        private PostHandlers.LoginPostHandler loginPostHandler;
        private PostHandlers.SecureAuthPostHandler secureAuthPostHandler;

        private GetHandlers.LogGetHandler logGetHandler;
        private GetHandlers.OperatingModeGetHandler operatingModeGetHandler;
        private GetHandlers.NetworkAvailableGetHandler networkHandler;
        private GetHandlers.VersionGetHandler versionGetHandler;
        private GetHandlers.ChangeCountGetHandler changeCountGetHandler;
        private GetHandlers.IsLockedGetHandler isLockedGetHandler;
        private GetHandlers.EmulationGetHandler emulationGetHandler;

        private PostHandlers.LockPostHandler lockPostHandler;
        private PostHandlers.UnlockPostHandler unlockPostHandler;
        private PostHandlers.PasswordPostHandler passwordPostHandler;
        private PostHandlers.PrintPdfPostHandler printPdfPostHandler;
        private PostHandlers.PrintPostHandler printPostHandler;
        private PostHandlers.LogPostHandler logPostHandler;
        private PostHandlers.OperatingModePostHandler operatingModePostHandler;
        private PostHandlers.DebugInfoPostHandler debugInfoPostHandler;
        private PostHandlers.CheckPinPostHandler checkPinPostHandler;
        private PostHandlers.SetPinPostHandler setPinPostHandler;

        private PutHandlers.EditModePutHandler editModePutHandler;
        private PutHandlers.ReloadPutHandler reloadPutHandler;
        private PutHandlers.WipePutHandler wipePutHandler;

        private GetHandlers.UsePinGetHandler usePinGetHandler;
        private GetHandlers.NDaysPinValidGetHandler nDaysPinValidGetHandler;

        private PointOfCareApplication application;

        /// <summary>
        /// Keyed by the first path segment of the resource. Dictionary.Add throws ArgumentException
        /// on a duplicate key, so a registration method can run again only after
        /// ClearResourceHandlers.
        /// </summary>
        private Dictionary<string,JavaScriptRequestHandler> getHandlers = new Dictionary<string, JavaScriptRequestHandler>();
        private Dictionary<string,JavaScriptRequestHandler> putHandlers = new Dictionary<string, JavaScriptRequestHandler>();
        private Dictionary<string,JavaScriptRequestHandler> deleteHandlers = new Dictionary<string, JavaScriptRequestHandler>();
        private Dictionary<string,JavaScriptRequestHandler> postHandlers = new Dictionary<string, JavaScriptRequestHandler>();

        /// <summary>
        /// Assigned in CreatePostLoginResourceHandlers; the queue path in HandleJavaScriptRequest
        /// records changes through db.TransactionTracker instead.
        /// </summary>
        private ITransactionTracker changeTracker;
        /// <summary>
        /// Null until ReloadDefinitionFiles has run. HandleJavaScriptRequest checks for null, so
        /// pre-login requests go straight to the dictionaries.
        /// </summary>
        private RestInterfaceDefinition interfaceDef;
        private RestEntityDefinition entitiesDef;
        /// <summary>
        /// Null before CreatePostLoginResourceHandlers; the POST queue path and
        /// ExecuteAndLogTransaction dereference it without a check.
        /// </summary>
        private SQLite2JsonDb db;

        /// <summary>
        /// Builds the handlers that need no database or user identity. Nothing is registered here,
        /// so requests fail with "Invalid resource" until a Create method has run.
        /// </summary>
        public PocJSResourceRequestHandler(PointOfCareApplication application)
        {
            this.application = application;
            loginGetHandler = new LoginGetHandler(application);
            loginPostHandler = new LoginPostHandler(application);
            secureAuthPostHandler = new SecureAuthPostHandler(PointOfCareApplication.application, application);
            changeCountGetHandler = new ChangeCountGetHandler(application);

            logGetHandler = new LogGetHandler(application);
            versionGetHandler = new VersionGetHandler();
            networkHandler = new NetworkAvailableGetHandler();
            operatingModeGetHandler = new OperatingModeGetHandler(application.PersistentDataValues);
            operatingModePostHandler = new OperatingModePostHandler(application.PersistentDataValues);
            isLockedGetHandler = new IsLockedGetHandler(application);
            emulationGetHandler = new EmulationGetHandler();

            lockPostHandler = new LockPostHandler(application);
            unlockPostHandler = new UnlockPostHandler(application);
            passwordPostHandler = new PasswordPostHandler(application);
            logPostHandler = new LogPostHandler();

            debugInfoPostHandler = new DebugInfoPostHandler();
            // This handler receives the application through a property rather than its
            // constructor.
            debugInfoPostHandler.Application = application;
            printPdfPostHandler = new PrintPdfPostHandler(PointOfCareApplication.application);
            printPostHandler = new PrintPostHandler(PointOfCareApplication.application);

            editModePutHandler = new EditModePutHandler();
            reloadPutHandler = new ReloadPutHandler(application);
            wipePutHandler = new WipePutHandler(application);
            checkPinPostHandler = new CheckPinPostHandler(application);
            setPinPostHandler = new SetPinPostHandler(application);

            usePinGetHandler = new UsePinGetHandler();
            nDaysPinValidGetHandler = new NDaysPinValidGetHandler(application);
        }


        /// <summary>
        /// Registers the resources usable before login. "update" and "restart" map to this class's
        /// own methods rather than to handler objects.
        /// </summary>
        public void CreatePreLoginResourceHandlers()
        {
            postHandlers.Add("update", HandleUpdate);

            postHandlers.Add("restart", HandleRestart);

            getHandlers.Add(loginGetHandler.Resource, loginGetHandler.HandleResource);
            postHandlers.Add(loginPostHandler.Resource, loginPostHandler.HandleJsRequest);
            postHandlers.Add(secureAuthPostHandler.Resource, secureAuthPostHandler.HandleJsRequest);
            postHandlers.Add(checkPinPostHandler.Resource, checkPinPostHandler.HandleJsRequest);
            postHandlers.Add(setPinPostHandler.Resource, setPinPostHandler.HandleJsRequest);

            getHandlers.Add(logGetHandler.Resource, logGetHandler.HandleJsRequest);
            getHandlers.Add(networkHandler.Resource, networkHandler.HandleJsRequest);
            getHandlers.Add(versionGetHandler.Resource, versionGetHandler.HandleJsRequest);
            getHandlers.Add(operatingModeGetHandler.Resource, operatingModeGetHandler.HandleJsRequest);
            getHandlers.Add(changeCountGetHandler.Resource, changeCountGetHandler.HandleJsRequest);
            getHandlers.Add(isLockedGetHandler.Resource, isLockedGetHandler.HandleJsRequest);
            getHandlers.Add(usePinGetHandler.Resource, usePinGetHandler.HandleJsRequest);
            getHandlers.Add(nDaysPinValidGetHandler.Resource, nDaysPinValidGetHandler.HandleJsRequest);

            postHandlers.Add(lockPostHandler.Resource, lockPostHandler.HandleJsRequest);
            postHandlers.Add(unlockPostHandler.Resource, unlockPostHandler.HandleJsRequest);
            postHandlers.Add(passwordPostHandler.Resource, passwordPostHandler.HandleJsRequest);
            postHandlers.Add(logPostHandler.Resource, logPostHandler.HandleJsRequest);
            postHandlers.Add(operatingModePostHandler.Resource, operatingModePostHandler.HandleJsRequest);
            postHandlers.Add(debugInfoPostHandler.Resource, debugInfoPostHandler.HandleJsRequest);
            postHandlers.Add(printPdfPostHandler.Resource, printPdfPostHandler.HandleJsRequest);
            postHandlers.Add(printPostHandler.Resource, printPostHandler.HandleJsRequest);


            // Wipe is the only PUT available before login; the edit-mode and reload handlers are
            // built in the constructor but registered only after login.
            putHandlers.Add(wipePutHandler.Resource, wipePutHandler.HandleJsRequest);
        }

        /// <summary>
        /// Adds the resources that need the database and user identity, then blocks on
        /// ReloadDefinitionFiles so that interfaceDef and entitiesDef are set before this method
        /// returns. A failure while loading surfaces as an AggregateException from Task.WaitAll.
        /// Keys already registered before login must not appear again here, or Add throws.
        /// </summary>
        public void CreatePostLoginResourceHandlers(
            SQLite2JsonDb db, 
            ITransactionTracker changeOperationTracker,
            string apiDefFile,
            string entitiesDefFile,
            long userId,
            long personId)
        {
            
            this.db = db;
            this.changeTracker = changeOperationTracker;
            // One preferences instance is shared by the preference GET and PUT handlers, so both
            // work on the same object.
            var preferences = new ApplicationPreferences(application.JavaScriptPreferencesPath);

            var drugsGetHandler = new MultumDrugsGetHandler(db, userId, personId);
            var mrDrugsGetHandler = new DrugsGetHandler(db, userId, personId);
            var icd9GetHandler = new Icd9GetHandler(db, userId, personId);
            var ordersGetHandler = new OrdersGetHandler(db, userId, personId);
            var preferenceGetHandler = new PreferenceGetHandler(db, userId, personId);
            preferenceGetHandler.Preferences = preferences;
            var passwordGetHandler   = new PasswordGetHandler(db, userId, personId);
            var deviceIdGetHandler = new DeviceIdGetHandler();
            var lastConnectTimeHandler = new LastConnectTimeGetHandler();
            lastConnectTimeHandler.Persistent = application.PersistentDataValues;
            var headerHandler = new HeaderGetHandler();
            headerHandler.Persistent = application.PersistentDataValues;
            var diagnosisHandler = new DiagnosisCodesGetHandler(db, userId, personId);

            getHandlers.Add(drugsGetHandler.Resource, drugsGetHandler.HandleJsRequest);
            getHandlers.Add(mrDrugsGetHandler.Resource, mrDrugsGetHandler.HandleJsRequest);
            getHandlers.Add(icd9GetHandler.Resource, icd9GetHandler.HandleJsRequest);
            getHandlers.Add(ordersGetHandler.Resource, ordersGetHandler.HandleJsRequest);
            getHandlers.Add(preferenceGetHandler.Resource, preferenceGetHandler.HandleJsRequest);
            getHandlers.Add(passwordGetHandler.Resource, passwordGetHandler.HandleJsRequest);
            getHandlers.Add(deviceIdGetHandler.Resource, deviceIdGetHandler.HandleJsRequest);
            getHandlers.Add(lastConnectTimeHandler.Resource, lastConnectTimeHandler.HandleJsRequest);
            getHandlers.Add(headerHandler.Resource, headerHandler.HandleJsRequest);
            getHandlers.Add(diagnosisHandler.Resource, diagnosisHandler.HandleJsRequest);
            // The emulation handler was built in the constructor but is only registered after
            // login.
            getHandlers.Add(emulationGetHandler.Resource, emulationGetHandler.HandleJsRequest);

            var preferencePutHandler = new PreferencePutHandler(db, userId, personId);
            preferencePutHandler.Preferences = preferences;

            var performUpdatePutHandler = new PerformUpdatePutHandler(application);

            putHandlers.Add(preferencePutHandler.Resource, preferencePutHandler.HandleJsRequest);
            putHandlers.Add(editModePutHandler.Resource, editModePutHandler.HandleJsRequest);
            putHandlers.Add(reloadPutHandler.Resource, reloadPutHandler.HandleJsRequest);
            putHandlers.Add(performUpdatePutHandler.Resource, performUpdatePutHandler.HandleJsRequest);

            var updateFileHandler = new UpdateFilePostHandler(db, userId, personId);
            updateFileHandler.Application = application;

            postHandlers.Add(updateFileHandler.Resource, updateFileHandler.HandleJsRequest);
            Task.WaitAll(ReloadDefinitionFiles(apiDefFile, entitiesDefFile));
        }

        /// <summary>
        /// Opens each definition file, decrypting it when the name ends in ".encrypted" and
        /// otherwise opening it read-only with shared read access, parses it, and then compares the
        /// app version with the definition's minimum. It can be called again later to replace both
        /// definitions.
        /// </summary>
        public async Task ReloadDefinitionFiles(string apiDefFile, string entitiesDefFile)
        {
            using (var apistream = apiDefFile.EndsWith(".encrypted")
                ? await UpdateUtilities.DecryptUiFile(apiDefFile)
                : (Stream)new FileStream(apiDefFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The decrypted stream may come back positioned past its start. Rewinding lets the
                // XML parser read the whole document. If the stream cannot seek, the warning is
                // logged and parsing goes on from the current position.
                if (apistream.Position > 0)
                {
                    try
                    {
                        apistream.Position = 0;    
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("Tried to reposition XML API definition file stream to beginning but failed.", ex);
                    }
                }
                
                interfaceDef = RestInterfaceDefinition.FromXml(apistream);
            }

            using (var entitystream = entitiesDefFile.EndsWith(".encrypted")
                ? await UpdateUtilities.DecryptUiFile(entitiesDefFile)
                : (Stream)new FileStream(entitiesDefFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (entitystream.Position > 0)
                {
                    try
                    {
                        entitystream.Position = 0;    
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("Tried to reposition XML Entities definition file stream to beginning but failed.", ex);
                    }
                }
                
                entitiesDef = RestEntityDefinition.FromXml(entitystream);
            }

            // The definition takes the logged-in user's ids from the credentials singleton, not
            // from the userId and personId passed to CreatePostLoginResourceHandlers.
            interfaceDef.UsersPersonId = PointOfCareCredentials.Instance.PersonId;
            interfaceDef.UsersUserId = PointOfCareCredentials.Instance.UserId;

            var minVersion = interfaceDef.MinimumVersion;

            var currentVersion = VersionInfo.Version;
            // A development build, or a definition without a minimum, skips the check entirely.
            if (currentVersion == PointOfCareApplication.VERSION_STRING_DEV || minVersion == null)
                return;

            // The versions are compared part by part, splitting on '.' and '-' into at most 10
            // parts. Example: minimum "2.5.0" against current "2.4.9" compares 2 with 2, then 4
            // with 5, and logs out. Current "2.6.0-1" against minimum "2.5.3" stops at 6 > 5 and
            // keeps the session. Equal parts move on to the next part, and a part the current
            // version lacks counts as 0. A part that is not an integer makes int.Parse throw
            // FormatException out of this method.
            var minOctets = minVersion.Split(new[] {'.', '-'}, 10);
            var curOctets = currentVersion.Split(new[] {'.', '-'}, 10);

            for (int i = 0; i < minOctets.Length; i++)
            {
                var min = int.Parse(minOctets[i]);
                var cur = i < curOctets.Length ? int.Parse(curOctets[i]) : 0;
                if (cur < min)
                {
                    // Forces a logout carrying a message that tells the user to upgrade; the loop
                    // then stops.
                    application.Logout(true, "This version of BravoTro Home and Hospice is out of date. Please contact your administrator to upgrade to the latest version");
                    break;
                }

                if (cur > min)
                    break;
            }
        }

        /// <summary>
        /// Empties all four verb tables so that the Create methods can register again without
        /// duplicate-key exceptions. The handler instances themselves are kept.
        /// </summary>
        public void ClearResourceHandlers()
        {
            getHandlers.Clear();
            putHandlers.Clear();
            postHandlers.Clear();
            deleteHandlers.Clear();
        }

        /// <summary>
        /// Resolves a request in order. GET asks the interface definition, which may forward the
        /// request to the server, and otherwise uses a GET handler. Non-GET bodies holding
        /// commandList or objectList become local transactions. POST asks the definition, which may
        /// queue the change, forward it or answer directly, and otherwise uses a POST handler. PUT
        /// and DELETE go only to their dictionaries. Anything unresolved returns the definition's
        /// JSON or an "Invalid resource" error.
        /// </summary>
        public async Task<JavaScriptRequestResponse> HandleJavaScriptRequest(string resource, ResourceType type, string value = null)
        {
            // Dictionary lookups use only the first segment, with any query string cut off, e.g.
            // "orders?id=5" becomes "orders". A '?' at index 0 is not stripped, because the check
            // is > 0.
            var firstPart = SerializationUtil.Unescape(resource).FirstPart();
            if (firstPart.IndexOf('?') > 0)
            {
                firstPart = firstPart.Substring(0, firstPart.IndexOf('?'));
            }
            // The body unescaped once; GET handlers and server forwarding use this form.
            string unescaped1Value = null;
            if ( value != null )
            {
                unescaped1Value = SerializationUtil.Unescape(value);
            }

            JavaScriptRequestHandler handler;

            // Stays at its default when no interface definition is loaded, so the fallback lookups
            // and the final response then depend on those defaults.
            var procResult = new ProcessRestResourceResult();

            if (type == ResourceType.GET)
            {
                if (interfaceDef != null)
                {
                    // The definition gets the raw resource, the once-unescaped value, false for
                    // non-POST, and the database, which is null before login.
                    procResult = await interfaceDef.ProcessResource(resource, unescaped1Value, false, db);

                    if (procResult.UseServer)
                    {
                        return await ProcessRequestOnServer(resource, unescaped1Value, false);
                    }
                    
                }

                // A dictionary handler is tried only when the definition did not report success. A
                // successful definition result falls through to the JSON response at the end.
                if (!procResult.Success && getHandlers.TryGetValue(firstPart, out handler))
                {
                    return await handler(resource, type, unescaped1Value);
                }
            }
            else
            {
                // Non-GET handlers receive the body unescaped three times in total: once above and
                // twice here.
                string unescaped3Value = null;
                if ( unescaped1Value != null )
                {
                    unescaped3Value = SerializationUtil.Unescape(SerializationUtil.Unescape(unescaped1Value));
                }

                JObject bodyJson = null;
                // Detection looks at the raw value, ignoring whitespace: its first character must
                // be '{' and its last '}'. JToken.Parse throws on malformed JSON, and that
                // exception propagates to the caller.
                if (value != null && value.Length > 0)
                {
                    var nonWhitespace = value.Where(x => !char.IsWhiteSpace(x));

                    if (nonWhitespace.FirstOrDefault() == '{' && nonWhitespace.LastOrDefault() == '}')
                    {
                        bodyJson = JToken.Parse(value) as JObject;
                    }
                }

                if (bodyJson != null)
                {
                    // A top-level commandList or objectList property sends POST, PUT and DELETE
                    // alike down the transaction path, with the raw, non-unescaped value.
                    if (bodyJson.Properties().Where(x => x.Name == "commandList" || x.Name == "objectList").Select(x => 1).Count() > 0)
                    {
                        return await ExecuteAndLogTransaction(resource, type, value);
                    }
                }

                if (type == ResourceType.POST)
                {
                    if (interfaceDef != null)
                    {
                        procResult = await interfaceDef.ProcessResource(resource, unescaped3Value, true, db);

                        // Queue means the change is stored for later sync instead of being sent
                        // now. It is recorded under db.LastId inside a database transaction, and
                        // success with null data is returned at once. If AddChange throws, the
                        // transaction is disposed without Commit.
                        if (procResult.Queue)
                        {
                            var connection = db.GetConnection();
                            using (var trans = connection.BeginTransaction())
                            {
                                await db.TransactionTracker.AddChange(resource: resource, data: unescaped3Value, localId: db.LastId,
                                    debug: application.PersistentDataValues.UiFilesAreBeta, transaction: trans);
                                trans.Commit();
                            }

                            return new JavaScriptRequestResponse
                            {
                                Status = true,
                                Result = new JSendSuccess<object>(null).Serialize()
                            };
                        }

                        // Server forwarding sends the once-unescaped body, while local POST
                        // handlers receive the triple-unescaped one.
                        if (procResult.UseServer)
                        {
                            return await ProcessRequestOnServer(resource, unescaped1Value, true);
                        }
                    }

                    if (!procResult.Success && postHandlers.TryGetValue(firstPart, out handler))
                    {
                        return await handler(resource, type, unescaped3Value);
                    }
                }
                else if (type == ResourceType.PUT)
                {
                    // PUT and DELETE never consult the interface definition; an unknown first
                    // segment falls through to the "Invalid resource" error.
                    if (putHandlers.TryGetValue(firstPart, out handler))
                    {
                        return await handler(resource, type, unescaped3Value);
                    }
                }
                else if (type == ResourceType.DELETE)
                {
                    if (deleteHandlers.TryGetValue(firstPart, out handler))
                    {
                        return await handler(resource, type, unescaped3Value);
                    }
                }

            }

            // Reached when no handler returned. JSON produced by the definition is wrapped as
            // {"status","data"}, with status set from Success. Without JSON, the caller gets an
            // error naming the resource.
            var retVal = new JavaScriptRequestResponse();

            if (procResult.Json != null)
            {
                var wrapper = new JObject();
                
                wrapper["status"] = procResult.Success ? "success" : "error";
                wrapper["data"] = procResult.Json;

                using (StringWriter stringWriter = new StringWriter())
                {
                    using (JsonTextWriter jsonWriter = new JsonTextWriter(stringWriter))
                    {
                        jsonWriter.Formatting = Formatting.Indented;
                        jsonWriter.DateFormatHandling = DateFormatHandling.IsoDateFormat;

                        // Dates are written in ISO format with milliseconds and a trailing Z, and
                        // the output is indented.
                        wrapper.WriteTo(jsonWriter,
                            new IsoDateTimeConverter {DateTimeFormat = "yyyy-MM-ddTHH:mm:ss.fffZ"});
                    }

                    // The writer is flushed before its text is read, so the buffered JSON is
                    // complete.
                    stringWriter.Flush();
                    retVal.Result = stringWriter.ToString();
                }

                retVal.Status = true;
            }
            else
            {
                retVal = new JavaScriptRequestResponse
                {
                    Result = new JSendError("Invalid resource: " + resource).Serialize(),
                    Status = false
                };
            }

            return retVal;
        }

        /// <summary>
        /// Builds the address by plain concatenation of the server address and the resource, with
        /// no separator added, then sends a POST with the JSON body or a GET. The server's response
        /// text is returned unchanged as a success.
        /// </summary>
        private async Task<JavaScriptRequestResponse> ProcessRequestOnServer(string resource, string value, bool isPost)
        {
            var address = PointOfCareCredentials.Instance.ServerAddress + resource;
            string response;
            try
            {
                if (isPost)
                {
                    response = await RestUtilities.PostJsonAsync(address, value);
                }
                else
                {
                    response = await RestUtilities.DownloadStringAsync(address);
                }
            }
            catch (Exception ex)
            {
                // Every failure, from the network or otherwise, becomes the same "Invalid
                // resource" error, so the caller cannot tell a server failure from an unknown
                // resource.
                Log.Error("ProcessRequestOnServer failed for " + address, ex);
                return new JavaScriptRequestResponse
                {
                    Result = new JSendError("Invalid resource: " + resource).Serialize(),
                    Status = false
                };
            }

            return new JavaScriptRequestResponse
            {
                Result = response,
                Status = true
            };
        }

        /// <summary>
        /// Runs the JSON command list against the local database using the entity definitions,
        /// passing the beta flag from the persistent values. The new ids and version stamps are
        /// returned to the interface as strings keyed by text. Any exception is logged and returned
        /// as "Transaction failed" for the resource.
        /// </summary>
        private async Task<JavaScriptRequestResponse> ExecuteAndLogTransaction(string resource, ResourceType type, string value)
        {
            try
            {
                var result = await JsonTransactionUtilities
                    .ExecuteJsonTransaction(db, entitiesDef, value, resource, application.PersistentDataValues.UiFilesAreBeta);

                // The absolute hash of the result JSON ties this log line to the response line
                // below.
                Log.Info("PocJSResourceRequestHandler: Executed transaction on local db with hash : "+Math.Abs(result.Json.GetHashCode()));
                var newIdsCast = new Dictionary<string, string>();
                var versionStampsCast = new Dictionary<string, DateTime>();
                foreach (var entry in result.NewIds)
                {
                    newIdsCast[entry.Key.ToString()] = entry.Value.ToString();
                }
                // Keys are converted to strings so the JSON returned to the interface has text
                // keys.
                foreach (var entry in result.VersionStamps)
                {
                    versionStampsCast[entry.Key.ToString()] = entry.Value;
                }

                var responseModel = new TransactionResponse
                {
                    assignedIds = newIdsCast,
                    versionStamps = versionStampsCast
                };

                Log.Info(
                    Math.Abs(result.Json.GetHashCode())+" response contains: \n" +
                    responseModel);

                // A send of pending changes is started only after the local transaction succeeded.
                // An exception thrown here is caught below and reported as a failed transaction,
                // even though the local changes were already applied.
                application.SendChanges();

                return new JavaScriptRequestResponse
                {
                    Result = new JSendSuccess<TransactionResponse>(responseModel).Serialize(),
                    Status = true
                };
            }
            catch (Exception ex)
            {
                Log.Error("Transaction failed", ex);
                return new JavaScriptRequestResponse
                {
                    Result = new JSendError("Transaction failed for: " + resource).Serialize(),
                    Status = false
                };
            }
        }

        /// <summary>
        /// Waits for the application update to finish before replying. An exception from Update is
        /// not caught here and reaches the caller of HandleJavaScriptRequest.
        /// </summary>
        private async Task<JavaScriptRequestResponse> HandleUpdate(string resourece, ResourceType type, string value = null)
        {
            await application.Update();

            return new JavaScriptRequestResponse
            {
                Result = new JSendSuccess<object>(null).Serialize(true),
                Status = true
            };
        }

        /// <summary>
        /// Logs out with no message and returns an already completed task, so the reply follows the
        /// logout call.
        /// </summary>
        private Task<JavaScriptRequestResponse> HandleRestart(string resourece, ResourceType type, string value = null)
        {
            application.Logout(true, null);

            return Task.FromResult(new JavaScriptRequestResponse
            {
                Result = new JSendSuccess<object>(null).Serialize(true),
                Status = true
            });
        }

        #region IDisposable Support
        /// <summary>
        /// The usual dispose pattern: do the work, then suppress finalization.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases only the two handlers. Setting each field to null makes a second Dispose skip
        /// them.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
                if (operatingModeGetHandler != null)
                {
                    operatingModeGetHandler.Dispose();
                    operatingModeGetHandler = null;
                }

                if (networkHandler != null)
                {
                    networkHandler.Dispose();
                    networkHandler = null;
                }
        }
        #endregion
    }
}
