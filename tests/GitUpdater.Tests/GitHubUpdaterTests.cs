/*
 * Runs the GitHub update check against a local HTTP stub of the releases API and checks its
 * console output, the files it extracts and the exception it lets escape. The static constructor
 * starts the stub once on a free loopback port and points GITHUB_API_URL at it. Each test rebuilds
 * a single release through Release, fills it with assets or a source folder, and runs CheckAsync.
 * The releases root and the update folder are shared by all tests, so Release wipes both first.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using GitHubApi;
using Xunit;

namespace GitUpdater.Tests
{
    public class GitHubUpdaterTests
    {
        /// <summary>
        /// Temporary root served by the stub; tests only add and remove folders beneath it.
        /// </summary>
        private static readonly string Releases = Directory.CreateTempSubdirectory().FullName;
        private static readonly string UpdatePath = Path.Combine(AppContext.BaseDirectory, "update");

        static GitHubUpdaterTests()
        {
            // Binding port 0 lets the OS pick a free port, which is read and released before the
            // stub takes it, so another process could take it in between.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            GitHubApiStub.Start(Releases, $"http://127.0.0.1:{port}/");
            // No trailing slash here, while the HttpListener prefix above must end with one.
            Environment.SetEnvironmentVariable("GITHUB_API_URL", $"http://127.0.0.1:{port}");
        }

        // Делает единственный релиз sample-owner/GitUpdater, убирает прежний update/ и возвращает папку релиза.
        private static string Release(string tag)
        {
            string repo = Path.Combine(Releases, "sample-owner", "GitUpdater");
            foreach (string path in new[] { repo, UpdatePath })
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            return Directory.CreateDirectory(Path.Combine(repo, tag)).FullName;
        }

        // Возвращает вывод проверки в Console и исключение, которое она передала вызывающему (или null).
        private static async Task<(string Output, Exception Error)> CheckAsync()
        {
            // Console.Out is process-wide, so the original writer is put back;
            // Record.ExceptionAsync catches anything the check throws, so the restore still runs.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            Exception error = await Record.ExceptionAsync(GitHubUpdater.CheckForUpdatesAsync);
            Console.SetOut(console);
            return (output.ToString(), error);
        }

        [Fact]
        public async Task SameTagIsUpToDate()
        {
            Release("v1.0.0");
            Assert.Contains("Вы используете последнюю версию.", (await CheckAsync()).Output);
        }

        [Fact]
        public async Task NewTagDownloadsAndExtractsFirstAsset()
        {
            // The release gets one asset, app.zip, holding an empty app.txt, and no source folder,
            // so the stub serves no zipball for it.
            using (ZipArchive zip = ZipFile.Open(Path.Combine(Release("v2.0.0"), "app.zip"), ZipArchiveMode.Create))
            {
                zip.CreateEntry("app.txt");
            }

            (string output, Exception error) = await CheckAsync();

            Assert.Contains("Обновление распаковано.", output);
            Assert.True(File.Exists(Path.Combine(UpdatePath, "app.txt")));
            // The archive holds no Updater.exe, unlike the zipball test, and the check reports the
            // missing file and lets a FileNotFoundException out.
            Assert.Contains("Обновляющий файл не найден.", output);
            Assert.IsType<FileNotFoundException>(error);
        }

        [Fact]
        public async Task NewTagWithoutAssetsUsesZipball()
        {
            string source = Path.Combine(Release("v2.0.0"), "source");
            Directory.CreateDirectory(Path.Combine(source, "src"));
            File.WriteAllText(Path.Combine(source, "src", "main.txt"), "v2");
            File.WriteAllText(Path.Combine(source, "Updater.exe"), "");

            string output = (await CheckAsync()).Output;

            // The stub zips source with its folder name as the top entry, so files land under
            // update/source rather than directly in update.
            Assert.Equal("v2", File.ReadAllText(Path.Combine(UpdatePath, "source", "src", "main.txt")));
            Assert.DoesNotContain("Обновляющий файл не найден.", output);
        }

        [Fact]
        public async Task MissingReleaseIsReported()
        {
            // Deleting the only tag folder leaves the repository folder empty, so the stub answers
            // releases/latest with 404.
            Directory.Delete(Release("v1.0.0"));

            (string output, Exception error) = await CheckAsync();

            Assert.Contains("Ошибка при получении данных с GitHub:", output);
            Assert.Contains("Произошла ошибка при проверке обновлений: Не удалось получить данные о последнем релизе.", output);
            Assert.Equal("Не удалось получить данные о последнем релизе.", Assert.IsType<Exception>(error).Message);
        }
    }
}
