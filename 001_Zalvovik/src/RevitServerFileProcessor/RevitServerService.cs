/*
 * Talks to the Revit Server Admin REST service over HTTP GET and turns its JSON replies into a
 * node tree or plain text. Every request goes through GetResponse, which returns the JSON as an
 * XML reader. AddContents, ReadFolders and ReadModels walk that reader recursively and build the
 * whole folder tree in one pass. ReadInfoText flattens server, folder or history replies into key
 * = value lines. CopyModel and WriteHistoryLog take list items built by the view model and write a
 * model copy or a history text file under a local folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitServerFileProcessor
{
    public class RevitServerService
    {
        private readonly UIApplication _uiApp;

        public RevitServerService(UIApplication uiApp)
        {
            _uiApp = uiApp;
        }

        /// <summary>
        /// Builds the full tree eagerly: the root gets request path "/|", and AddContents recurses
        /// into every folder, sending one contents request per folder before returning. The result
        /// is a one-element list holding the server node.
        /// </summary>
        public List<RevitServerNode> LoadRootContents(string serverName)
        {
            var serverNode = new RevitServerNode
            {
                Name = "Server",
                FullPath = "Server",
                RequestPath = "/|",
                ItemType = RevitServerItemType.Server,
                IsExpanded = true
            };

            AddContents(serverNode, serverName, "/|");
            return new List<RevitServerNode> { serverNode };
        }

        public string GetServerInfo(string serverName)
        {
            return ReadInfoText(serverName, "/serverProperties");
        }

        public string GetFolderInfo(string serverName, string requestPath)
        {
            return ReadInfoText(serverName, requestPath + "/DirectoryInfo");
        }

        public string GetModelHistory(string serverName, string requestPath)
        {
            return ReadInfoText(serverName, requestPath + "/history");
        }

        /// <summary>
        /// Copies a server model under targetFolder and recreates its server folder structure. For
        /// RequestPath "A\m.rvt" and targetFolder "D:\Out" the copy goes to "D:\Out\A\m.rvt", and
        /// "D:\Out\A" is created first if missing. An existing file at that path is overwritten.
        /// </summary>
        public void CopyModel(RevitServerFileItem item, string targetFolder)
        {
            var sourcePath = ModelPathUtils.ConvertUserVisiblePathToModelPath(item.FilePath);
            var destinationPath = Path.Combine(targetFolder, item.RequestPath);
            var destinationDirectory = Path.GetDirectoryName(destinationPath);

            if (!Directory.Exists(destinationDirectory))
            {
                Directory.CreateDirectory(destinationDirectory);
            }

            _uiApp.Application.CopyModel(sourcePath, destinationPath, overwrite: true);
        }

        public void WriteHistoryLog(string serverName, RevitServerFileItem item, string targetFolder)
        {
            // The item's RequestPath is its local path ("A\m.rvt"); the server is asked for the
            // model as the tree's model node is ("/||A|m.rvt").
            var data = GetModelHistory(serverName, "/||" + item.RequestPath.Replace('\\', '|'));
            // The log name is the current local date in invariant yyyy-MM-dd form, then the model
            // file name and "_log.txt". It is written directly in targetFolder, not in the model's
            // subfolder.
            var datestamp = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var path = Path.Combine(targetFolder, datestamp + "_" + item.FileName + "_log.txt");
            File.WriteAllText(path, data, Encoding.UTF8);
        }

        /// <summary>
        /// Requests requestPath + "/contents" and scans the JSON-as-XML stream for the Folders and
        /// Models arrays. Each handler consumes its array up to the matching end element, so the
        /// outer loop resumes after it. The reader is disposed when the scan ends.
        /// </summary>
        private void AddContents(RevitServerNode parentNode, string serverName, string requestPath)
        {
            using (var data = GetResponse(serverName, requestPath + "/contents"))
            {
                while (data.Read())
                {
                    if (data.NodeType == XmlNodeType.Element && data.Name == "Folders")
                    {
                        ReadFolders(data, parentNode, serverName, requestPath);
                        continue;
                    }

                    if (data.NodeType == XmlNodeType.Element && data.Name == "Models")
                    {
                        ReadModels(data, parentNode, requestPath);
                    }
                }
            }
        }

        /// <summary>
        /// Reads Name elements until the Folders end element. Each folder's request path appends
        /// "|name" to the parent's, so "/|" becomes "/||A" and then "/||A|B". Contents are loaded
        /// recursively before the folder is added, so a failing request anywhere propagates out of
        /// the whole load.
        /// </summary>
        private void ReadFolders(XmlDictionaryReader reader, RevitServerNode parentNode, string serverName, string requestPath)
        {
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Folders")
                {
                    break;
                }

                if (reader.NodeType == XmlNodeType.Element && reader.Name == "Name")
                {
                    // Steps from the Name element onto its text node so that ReadContentAsString
                    // returns the folder name.
                    reader.Read();
                    string folderName = reader.ReadContentAsString();
                    string folderPath = $"{requestPath}|{folderName}";

                    var folderNode = new RevitServerNode
                    {
                        Name = folderName,
                        FullPath = parentNode.FullPath + "|" + folderName,
                        RequestPath = folderPath,
                        ItemType = RevitServerItemType.Folder
                    };

                    AddContents(folderNode, serverName, folderPath);
                    parentNode.Children.Add(folderNode);
                }
            }
        }

        /// <summary>
        /// Same scan for the Models array. Models are leaves, so no further request is made. With
        /// requestPath "/||A" and parent full path "Server|A", model "m.rvt" gets request path
        /// "/||A|m.rvt" and full path "Server|A|m.rvt".
        /// </summary>
        private static void ReadModels(XmlDictionaryReader reader, RevitServerNode parentNode, string requestPath)
        {
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Models")
                {
                    break;
                }

                if (reader.NodeType == XmlNodeType.Element && reader.Name == "Name")
                {
                    reader.Read();
                    string modelName = reader.Value;

                    parentNode.Children.Add(new RevitServerNode
                    {
                        Name = modelName,
                        FullPath = parentNode.FullPath + "|" + modelName,
                        RequestPath = requestPath + "|" + modelName,
                        ItemType = RevitServerItemType.Model
                    });
                }
            }
        }

        /// <summary>
        /// Flattens a JSON reply into lines. A key is written at its end element as "key = value",
        /// or alone if it had no text. If another element opens while a key is still pending, that
        /// key is a container and is written as a heading followed by an empty line. For
        /// {"Owner":{"Name":"x"}} the output is "Owner", a blank line, then "Name = x".
        /// </summary>
        private string ReadInfoText(string serverName, string requestPath)
        {
            var builder = new StringBuilder();

            using (var data = GetResponse(serverName, requestPath))
            {
                string currentKey = null;
                string currentValue = string.Empty;
                // Skips the reader's root element so it is not printed as a heading.
                data.Read();

                while (data.Read())
                {
                    if (data.NodeType == XmlNodeType.Element)
                    {
                        if (currentKey != null)
                        {
                            builder.AppendLine(currentKey);
                            builder.AppendLine();
                        }

                        currentKey = data.Name;
                        continue;
                    }

                    if (data.NodeType == XmlNodeType.Text)
                    {
                        currentValue += data.Value;
                        continue;
                    }

                    if (data.NodeType == XmlNodeType.EndElement)
                    {
                        // When a container closes, its key was already written as a heading and
                        // currentKey is null, so nothing is added.
                        if (currentKey != null)
                        {
                            if (currentValue.Length > 0)
                            {
                                currentKey += " = " + ParseValue(currentValue);
                            }

                            builder.AppendLine(currentKey);
                        }

                        currentValue = string.Empty;
                        currentKey = null;
                    }
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Sends a GET with user-name, machine-name and a fresh operation GUID in the headers,
        /// through the default proxy with the current user's network credentials. The whole body is
        /// buffered into a byte array before the response is disposed, so the returned JSON reader
        /// reads from memory. The caller owns the reader and must dispose it.
        /// </summary>
        private XmlDictionaryReader GetResponse(string serverName, string info)
        {
            // The service name carries the running Revit's version number. Info is appended as is,
            // e.g. "/|/contents" for the server root.
            var uri = "http://" + serverName + "/RevitServerAdminRESTService" + _uiApp.Application.VersionNumber + "/AdminRESTService.svc" + info;
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "GET";
            request.Headers.Add("User-Name", Environment.UserName);
            request.Headers.Add("User-Machine-Name", Environment.MachineName);
            request.Headers.Add("Operation-GUID", Guid.NewGuid().ToString());
            request.Proxy = WebRequest.DefaultWebProxy;

            if (request.Proxy != null)
            {
                request.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
            }

            using (var response = (HttpWebResponse)request.GetResponse())
            using (var stream = response.GetResponseStream())
            using (var destination = new MemoryStream())
            {
                stream.CopyTo(destination);
                var payload = destination.ToArray();
                var quotas = new XmlDictionaryReaderQuotas();
                return JsonReaderWriterFactory.CreateJsonReader(payload, quotas);
            }
        }

        /// <summary>
        /// Converts JSON date text of the form "/Date(ms)/" into the local long date and time;
        /// other values pass through unchanged. For example, "/Date(86400000)/" is one day after
        /// the Unix epoch, shown in the local time zone.
        /// </summary>
        private static string ParseValue(string value)
        {
            if (value.StartsWith("/Date("))
            {
                value = value.Replace("/Date(", "").Replace(")/", "");
                long milliseconds = long.Parse(value, CultureInfo.InvariantCulture);
                var unixEpoch = new DateTime(1970, 01, 01, 0, 0, 0, DateTimeKind.Utc);
                DateTime dateValue = unixEpoch.AddMilliseconds(milliseconds);
                DateTime localDate = dateValue.ToLocalTime();
                return localDate.ToLongDateString() + " - " + localDate.ToLongTimeString();
            }

            return value;
        }
    }
}
