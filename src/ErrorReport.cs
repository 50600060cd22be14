/*
 * Builds an error report step by step and sends it. Builder gathers the title, description,
 * screenshot, user data and attachments through chained setters. Build then fills in the IDs from
 * a Resources config file if none were set, and freezes everything into one ErrorData. The
 * ErrorReport it returns holds that data and posts it through ErrorSender on each Send. Send and
 * Cancel share a single CancellationTokenSource, and State and Result show how the latest send
 * ended.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;
using UnityEngine;

namespace GameOpsReporter
{
    public sealed class ErrorReport
    {
        public ReportState State { get; private set; }
        public HttpResult Result { get; private set; }
        
        public class Builder
        {
            #region Variables
            /// <summary>
            /// Arg 0: DefaultTime
            /// </summary>
            private const string DEFAULT_TITLE = "report {0:dd/MM/yyyy HH:mm}";
            /// <summary>
            /// Name passed to Resources.Load, so it refers to a TextAsset in a Resources folder
            /// with no extension.
            /// </summary>
            private const string CONFIG_FILE = "ERROR_REPORTER_CONFIG";
            /// <summary>
            /// IsIdValid rejects an ID equal to this string, so a config that still holds it makes
            /// Build throw.
            /// </summary>
            private const string DEFAULT_ID = "123";
            
            private string title;
            private string description;
            private string screenshoot;
            private List<DTO.UserData> userData;
            private List<DTO.AttachmentFile> attachments;
            private DTO.AsanaID asanaID;
            #endregion
            
            #region Constructor
            public Builder()
            {
                userData = new List<DTO.UserData>();
                attachments = new List<DTO.AttachmentFile>();
            }
            #endregion
            
            #region Setters
            /// <summary>
            /// Set the description of the error
            /// </summary>
            public Builder SetDescription(string description)
            {
                this.description = description;
                
                return this;
            }
            
            public Builder SetTitle(string title)
            {
                this.title = title;
                
                return this;
            }
            
            /// <summary>
            /// Encodes the texture to JPG bytes and stores them as Base64 text for JSON. The
            /// texture must be non-null and readable for EncodeToJPG to work.
            /// </summary>
            public Builder SetScreenshoot(Texture2D screenshot)
            {
                this.screenshoot = Convert.ToBase64String(screenshot.EncodeToJPG());
                
                return this;
            }
            
            public Builder AttachFile(string fileName, string content)
            {
                attachments.Add(new DTO.AttachmentFile()
                {
                    name = fileName,
                    content = content,
                });
            
                return this;
            }
            
            /// <summary>
            /// Reads the whole file as text and uses only its file name. If the read fails, the
            /// error is logged and the chain goes on without this attachment, so a bad path never
            /// stops the report.
            /// </summary>
            public Builder AttachFile(string path)
            {
                try
                {
                    var attachment = new DTO.AttachmentFile()
                    {
                        name = Path.GetFileName(path),
                        content = File.ReadAllText(path),
                    };
                    attachments.Add(attachment);
                }
                catch (Exception e)
                {
                    Debug.LogError("Failed to attach file: " + path + " - " + e.Message + e.StackTrace);
                }
                return this;
            }
            
            /// <summary>
            /// Each pair is appended through the single-pair overload. The list accepts repeated
            /// names, so calling this twice adds duplicates.
            /// </summary>
            public Builder AddUserData(Dictionary<string, string> userData)
            {
                foreach (var keyValue in userData)
                {
                    AddUserData(keyValue.Key, keyValue.Value);
                }
                return this;
            }
            
            public Builder AddUserData(string name, string value)
            {
                userData.Add(new DTO.UserData()
                {
                    name = name,
                    value = value,
                });
                return this;
            }
            
            /// <summary>
            /// Collects every readable property of SystemInfo and Screen as text. The prefixes keep
            /// the two sets apart, since the shared dictionary throws on a repeated key.
            /// </summary>
            public Builder AddDefaultUserData()
            {
                var data = new Dictionary<string, string>();
                
                ReadSystemData(typeof(UnityEngine.SystemInfo), "sys_", data);
                ReadSystemData(typeof(UnityEngine.Screen), "scr_", data);
                
                AddUserData(data);
                
                return this;
            }
            
            /// <summary>
            /// Uses the local time, formatted as day/month/year followed by 24-hour hours and
            /// minutes.
            /// </summary>
            public Builder SetDefaultTitle()
            {
                SetTitle(String.Format(DEFAULT_TITLE, DateTime.Now));
                return this;
            }
            
            public Builder SetAsanaIDs(string workspace, string project, string taskOwner = null)
            {
                asanaID = new DTO.AsanaID()
                {
                    workspace = workspace,
                    project = project,
                    taskOwner = taskOwner,
                };
                
                return this;
            }
            #endregion
            
            /// <summary>
            /// Create a builded instance of ErrorReport
            /// </summary>
            public ErrorReport Build()
            {
                // IDs set through SetAsanaIDs win. Only without them is the config read, and that
                // call throws if the file is missing or its IDs are invalid, so Build can fail.
                if (asanaID == null)
                {
                    ReadAsanaIDFromResources();
                }
                
                // ToArray copies the lists, so builder calls made after Build do not change this
                // report.
                var data = new DTO.ErrorData()
                {
                    title = title,
                    description = description,
                    screenshot = screenshoot,
                    userData = userData.ToArray(),
                    files = attachments.ToArray(),
                    asanaID = asanaID,
                };
                
                return new ErrorReport(data);
            }
            
            private void ReadAsanaIDFromResources()
            {
                var configFile = Resources.Load<TextAsset>(CONFIG_FILE);
                if (configFile == null)
                {
                    throw new Exception("Unable to load config file: " + CONFIG_FILE);
                }
                
                // Missing JSON fields stay null, which IsIdValid then rejects.
                var configID = JsonUtility.FromJson<DTO.AsanaID>(configFile.text);
                if (!IsIdValid(configID.workspace) || !IsIdValid(configID.project))
                {
                    throw new Exception("Incorrect asana IDs in config file");
                }
                asanaID = configID;
            }
            
            /// <summary>
            /// Valid means non-null, non-empty and not DEFAULT_ID.
            /// </summary>
            private bool IsIdValid(string id)
            {
                return id != null && id.Length > 0 && id != DEFAULT_ID;
            }
            
            /// <summary>
            /// Read the readable static properties of the given type
            /// </summary>
            private void ReadSystemData(Type type, string prefix, Dictionary<string, string> systemData)
            {
                // Reads the values statically (GetValue with a null target), so it relies on the
                // type's readable properties being static. A null value is recorded as "[null]".
                var properties = type.GetProperties();
                foreach (var property in properties)
                {
                    if (property.CanRead)
                    {
                        var value = property.GetValue(null, null);
                        systemData.Add(prefix + property.Name, (value == null ? "[null]" : value.ToString()));
                    }
                }
            }
        }
        
        #region Private logic
        private DTO.ErrorData errorData;
        private ErrorSender sender; 

        /// <summary>
        /// Belongs to the most recent Send. Cancel sets it to null, and Send compares against it to
        /// detect a newer call.
        /// </summary>
        private CancellationTokenSource cancellationToken;
        #endregion
        
        /// <summary>
        /// Private, so instances come only from Builder.Build. A new report starts in WAITING.
        /// </summary>
        private ErrorReport(DTO.ErrorData errorData)
        {
            this.errorData = errorData;
            sender = new ErrorSender();
            State = ReportState.WAITING;
        }
        
        /// <summary>
        /// async void, so callers cannot await it and must poll State and Result. Calling it again
        /// cancels the running send before starting a new one on a fresh token.
        /// </summary>
        public async void Send()
        {
            Cancel();
            cancellationToken = new CancellationTokenSource();
            var tokenSource = cancellationToken;
        
            State = ReportState.SEND;
            // ErrorSender turns cancellation and errors into a result instead of throwing, so this
            // await always gives a result to store.
            var result = await sender.SendErrorReport(errorData, tokenSource.Token);
            // A send replaced by a newer Send leaves Result and State to that one.
            if (cancellationToken != null && cancellationToken != tokenSource)
            {
                return;
            }
            Result = result;
            // A send stopped by Cancel still stores the sender's result, but State becomes
            // CANCELED instead of DONE.
            State = (tokenSource.IsCancellationRequested ? ReportState.CANCELED : ReportState.DONE);
        }
        
        public void Cancel()
        {
            if (cancellationToken != null)
            {
                cancellationToken.Cancel();
            }
            // Setting the field to null lets Send tell a plain cancel (field null, result kept)
            // from a newer Send (field replaced, result dropped).
            cancellationToken = null;
        }
    }
}
