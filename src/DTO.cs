/*
 * Plain serializable data for one report: ErrorData bundles the title, description, screenshot,
 * name/value user data, text attachments and target IDs, and ErrorSender turns it into JSON with
 * JsonUtility, so the field names are the JSON keys.
 */
using System;

namespace GameOpsReporter
{
    public class DTO
    {
        [Serializable]
        public class AsanaID
        {
            public string workspace;
            public string project;
            /// <summary>
            /// Optional: SetAsanaIDs leaves it null when omitted, and the config check in Build
            /// only looks at workspace and project.
            /// </summary>
            public string taskOwner;
        }

        [Serializable]
        public class UserData
        {
            public string name;
            public string value;
        }

        [Serializable]
        public class AttachmentFile
        {
            public string name;
            public string content;
        }

        [Serializable]
        public class ErrorData
        {
            public string title;
            public string description;
            public string screenshot;
            public UserData[] userData;
            public AttachmentFile[] files;
            public AsanaID asanaID;
        }
    }
}
