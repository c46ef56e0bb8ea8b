/*
 * Tests the Revit Server copy and the family export. A local HTTP listener stands in for a
 * server's admin REST service, answering folder contents and model history from a folder tree on
 * disk. RevitServerService reads the tree through it, copies two models under their server paths
 * and writes a history log for each. The family export offers only categories that have families,
 * and saves a family as an .rfa file in a folder named after its category.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Autodesk.Revit.DB;
using ExportFamilies;
using RevitServerFileProcessor;

namespace Zalvovik.Tests;

public class ServerAndFamiliesTests
{
    /// <summary>A Revit Server's admin REST service on this machine, answering for the folders and models laid out under a root folder.</summary>
    private sealed class AdminService : IDisposable
    {
        /// <summary>
        /// Serves requests until Dispose closes it; Serve runs on a background task started by the
        /// constructor.
        /// </summary>
        private readonly HttpListener _listener = new();
        private readonly string _root;

        public AdminService(string root)
        {
            _root = root;
            // Binding a TCP listener to port 0 gets a free port from the system; it is stopped
            // again so the HTTP listener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Name = "localhost:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add("http://" + Name + "/");
            _listener.Start();
            Task.Run(Serve);
        }

        public string Name { get; }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once the listener is closed, which ends the loop.
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                var path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                // Adding 4 to the position of ".svc/" keeps its trailing slash, so call starts
                // with "/".
                var call = path.Substring(path.IndexOf(".svc/", StringComparison.Ordinal) + 4);
                var body = Answer(call);
                // An unknown call or a missing path gets a 404 with an empty body.
                context.Response.StatusCode = body == null ? 404 : 200;
                var bytes = Encoding.UTF8.GetBytes(body ?? "");
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private string Answer(string call)
        {
            // The service asks for "/|" + "|" + the path, its parts split by "|".
            var slash = call.LastIndexOf('/');
            // Everything before the last '/' is the path, split on '/' and '|' with empty parts
            // dropped and laid under the root folder; the text after it names the request.
            var folder = Path.Combine(new[] { _root }.Concat(call.Substring(0, slash).Split(new[] { '/', '|' }, StringSplitOptions.RemoveEmptyEntries)).ToArray());
            string Names(IEnumerable<string> names) => "[" + string.Join(",", names.Select(n => "{\"Name\":\"" + Path.GetFileName(n) + "\"}")) + "]";
            switch (call.Substring(slash + 1))
            {
                case "contents" when Directory.Exists(folder):
                    // Folders and files are answered as JSON name lists, sorted by full path.
                    return "{\"Folders\":" + Names(Directory.GetDirectories(folder).OrderBy(n => n)) + ",\"Models\":" + Names(Directory.GetFiles(folder).OrderBy(n => n)) + "}";
                case "history" when File.Exists(folder):
                    // Every existing model reports the same single history entry, which the logs
                    // below must contain.
                    return "{\"Items\":[{\"User\":\"ivanov\",\"Date\":\"/Date(0)/\"}]}";
                default:
                    return null;
            }
        }

        public void Dispose() => _listener.Close();
    }

    [Fact]
    public void RevitServer_TreeIsRead_AndTwoModelsAreCopiedUnderTheirServerPaths_WithTheirHistoryLogs()
    {
        var serverRoot = Repo.TempDir();
        Directory.CreateDirectory(Path.Combine(serverRoot, "Корпус А"));
        File.WriteAllText(Path.Combine(serverRoot, "Корпус А", "АР.rvt"), "модель АР");
        File.WriteAllText(Path.Combine(serverRoot, "Корпус А", "КР.rvt"), "модель КР");
        File.WriteAllText(Path.Combine(serverRoot, "Общая.rvt"), "общая модель");
        using var server = new AdminService(serverRoot);
        var session = new Session();
        // The server name is mapped to the root folder, so the copy can read the models from disk.
        session.App.RevitServers[server.Name] = serverRoot;
        var service = new RevitServerService(session.UiApp);

        var root = service.LoadRootContents(server.Name).Single();
        string Tree(RevitServerNode node) => node.Name + (node.Children.Any() ? "(" + string.Join(", ", node.Children.Select(Tree)) + ")" : "");
        // The root node is named "Server"; children nest in brackets, folders before models.
        Assert.Equal("Server(Корпус А(АР.rvt, КР.rvt), Общая.rvt)", Tree(root));

        // The models the user double-clicks, listed as the view model lists them.
        var target = Repo.TempDir();
        foreach (var node in root.Children[0].Children)
        {
            var item = new RevitServerFileItem
            {
                FileName = node.Name,
                FilePath = node.FullPath.Replace("|", "/").Replace("Server", "RSN://" + server.Name),
                RequestPath = node.FullPath.Replace("|", "\\").Replace("Server\\", "")
            };
            service.CopyModel(item, target);
            service.WriteHistoryLog(server.Name, item, target);
        }

        // The model keeps its server folder under the target.
        Assert.Equal("модель КР", File.ReadAllText(Path.Combine(target, "Корпус А\\КР.rvt")));
        Assert.Equal(2, Directory.GetFiles(target, "*.rvt", SearchOption.AllDirectories).Length);
        // The logs are written straight into the target folder, not into the model's subfolder.
        var logs = Directory.GetFiles(target, "*_log.txt");
        Assert.Equal(2, logs.Length);
        Assert.All(logs, log => Assert.Contains("User = ivanov", File.ReadAllText(log)));
    }

    [Fact]
    public void FamilyExport_OffersTheCategoriesOfTheFamilies_AndSavesAFamilyUnderItsCategory()
    {
        var b = new Building();
        var door = b.S.Add(new Family(BuiltInCategory.OST_Doors, "Дверь однопольная"));
        // A family that cannot be edited still appears in the model, but doors are offered anyway
        // because an editable door exists.
        b.S.Add(new Family(BuiltInCategory.OST_Doors, "Дверь системная") { IsEditable = false });
        b.S.Add(new Family(BuiltInCategory.OST_Windows, "Окно"));

        var model = ExportFamilies.Command.Prepare(b.Doc);
        Assert.Equal(new[] { ("Двери", (int)BuiltInCategory.OST_Doors), ("Окна", (int)BuiltInCategory.OST_Windows) }, model.CategoriesIds.Select(c => (c.Name, c.Id)));
        // SavePath must end in a separator, because the category folder and file name are appended
        // to it by plain concatenation.
        model.SavePath = Repo.TempDir() + Path.DirectorySeparatorChar;
        var viewModel = new FamilyExtractorViewModel(model);
        // The export saves each editable family of a ticked category this way (its loop runs under the window's progress).
        typeof(FamilyExtractorViewModel).GetMethod("SaveFamilyToDisk", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(viewModel, new object[] { door });

        var saved = model.SavePath + "Двери\\" + "Дверь однопольная.rfa";
        Assert.True(b.S.App.OpenDocumentFile(saved).IsFamilyDocument);
    }
}
