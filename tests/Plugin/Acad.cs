using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json.Linq;
using Podium.Shared.Config;
using Podium.Shared.Services;
using Podium.Shared.Services.Auth;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Podium.Tests.Plugin
{
    /// <summary>
    /// A drawing in the AutoCAD stand-in with its command line, and the sign-in that the login
    /// window makes (PodiumAuthService, then SessionManager).
    /// </summary>
    internal static class Acad
    {
        public const string PodiumUrl = "http://demo.app-qa.tenanthub.example";

        public static Database Db { get; private set; } = new Database();

        /// <summary>The server stand-in's data folder.</summary>
        public static string ServerData => Path.Combine(RepoRoot, "stubs", "PodiumServer", "data");

        public static string RepoRoot
        {
            get
            {
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "Podium.sln")))
                    dir = dir.Parent;
                return dir.FullName;
            }
        }

        public static void NewDrawing() => Db = new Database();

        /// <summary>
        /// Runs a command in the active drawing, each answer read by one of its prompts (no more
        /// answers: the next prompt is cancelled), and returns what it wrote.
        /// </summary>
        public static string Run(Action command, params string[] answers)
        {
            var output = new StringWriter();
            var input = new StringReader(string.Concat(answers.Select(a => a + "\n")));
            Application.DocumentManager.MdiActiveDocument = new Document(Db, input, output);
            command();
            return output.ToString();
        }

        /// <summary>The active drawing's model space, opened in the transaction.</summary>
        public static BlockTableRecord ModelSpace(Transaction tr, OpenMode mode)
        {
            var bt = (BlockTable)tr.GetObject(Db.BlockTableId, OpenMode.ForRead);
            return (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], mode);
        }

        /// <summary>Signs in as the n-th user of the server stand-in's users.json.</summary>
        public static void SignIn(int user = 0)
        {
            var users = JArray.Parse(File.ReadAllText(Path.Combine(ServerData, "users.json")));
            var service = new PodiumAuthService(new AppConfig { PodiumUrl = PodiumUrl });
            SessionManager.Instance.SetAuth(service.Authenticate((string)users[user]["email"], (string)users[user]["password"]));
        }
    }
}
