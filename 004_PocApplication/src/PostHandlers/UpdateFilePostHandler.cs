/*
 * Forces a download of one application file on request. The POSTed body names a file type, which
 * selects a single forced task on a fresh device task info. The task manager then checks and
 * executes that task. The Application property must be assigned before a request is handled, since
 * the constructor only passes the database and ids to the base class.
 */
using System;
using System.Threading.Tasks;
using PocApplication.DataObjects;
using PocApplication.Serialization;
using SQLite2Json;
using Utilities;
using static System.Net.WebUtility;
using HwLog = JalbeRel.LoggingExtensions;
using Microsoft.Extensions.Logging;
using JalbeRel;

namespace PocApplication.PostHandlers
{
    class UpdateFilePostHandler : AbstractResourceHandler
    {
        internal PointOfCareApplication Application
        {
            set;
            get;
        }

        /// <summary>
        /// The body is matched against these names case-insensitively, and each maps to one forced
        /// download task in the switch below.
        /// </summary>
        public enum FileTypes
        {
            DeviceDb,
            ResourceDb,
            ReferenceDb,
            Ui
        }

        public override string Resource => "updatefile";

        ILogger Log = Logging.CreateLogger<UpdateFilePostHandler>();

        public UpdateFilePostHandler(SQLite2Json.SQLite2JsonDb db, long userId, long personId) : base(db, userId, personId)
        {
        }

        protected override async Task<JavaScriptRequestResponse> DoHandleJsRequest()
        {
            var response = new JavaScriptRequestResponse();
            if (Value == null)
            {
                Log.Error("POSTed null");
                response.Status = false;
                response.Result = new JSendError("No message body").Serialize(false);
                return response;
            }

            // The first and last characters are stripped, so the JSON string body "ui" becomes ui.
            // Bodies shorter than two characters become an empty string, which fails the parse
            // below.
            var fileTypeString = Value.Length < 2 ? "" : Value.Substring(1, Value.Length - 2);
            Log.Info("Handling update request for " + fileTypeString);
            FileTypes fileType;
            // Enum.TryParse also accepts numbers, so "1" parses as ResourceDb. An out-of-range
            // number such as "9" parses to an undefined value and reaches the default case of the
            // switch.
            if (!Enum.TryParse(fileTypeString, true, out fileType))
            {
                Log.Error("Invalid value POSTed: " + fileTypeString);
                response.Status = false;
                response.Result = new JSendError(Value + " is not a valid value to POST").Serialize(false);
                return response;

            }

            var taskInfo = await Application.CreateDeviceTaskInfo();

            switch (fileType)
            {
                case FileTypes.DeviceDb:
                    taskInfo.ForceTasks = new string[] { "DOWNLOAD_DEVICE_DB" };
                    break;
                case FileTypes.ResourceDb:
                    taskInfo.ForceTasks = new string[] { "DOWNLOAD_RESOURCE_DB" };
                    break;
                case FileTypes.ReferenceDb:
                    taskInfo.ForceTasks = new string[] { "DOWNLOAD_REFERENCE_DB" };
                    break;
                case FileTypes.Ui:
                    taskInfo.ForceTasks = new string[] { "DOWNLOAD_UI_FILES" };
                    break;
                default:
					response.Status = false;
					response.Result = new JSendError("Requested file type is invalid: " + fileTypeString).Serialize(false);
                    return response;

            }

            bool isTrainingUser = PointOfCareCredentials.Instance.IsTrainingUser;
            // The task manager receives the task info, true and the training-user flag from the
            // shared credentials. Success is reported once it completes.
            await Application.taskManager.CheckAndExecuteTasks(taskInfo, true, isTrainingUser);
            response.Status = true;
            response.Result = new JSendSuccess<object>(null).Serialize(false);
            return response;
        }
    }
}
