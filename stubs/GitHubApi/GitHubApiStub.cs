// Заглушка GitHub releases API для тестов и ручного запуска: релизы - папки <папка релизов>/{owner}/{repo}/{tag}/.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace GitHubApi
{
    public static class GitHubApiStub
    {
        public static void Main(string[] args)
        {
            Start(args[0], args[1]);
            Console.WriteLine($"Заглушка GitHub API слушает {args[1]}");
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Start(string root, string prefix)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    Serve(root, context);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        // GET /repos/{owner}/{repo}/releases/latest, /repos/{owner}/{repo}/zipball/{tag}, /repos/{owner}/{repo}/download/{tag}/{file}
        private static void Serve(string root, HttpListenerContext context)
        {
            string[] parts = context.Request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            if (parts.Length < 5 || parts[0] != "repos")
            {
                NotFound(context);
                return;
            }

            string repo = Path.Combine(root, parts[1], parts[2]);
            string repoUrl = $"{context.Request.Url.GetLeftPart(UriPartial.Authority)}/repos/{parts[1]}/{parts[2]}";
            string tag = Path.Combine(repo, parts[4]);
            // GitHub leaves drafts and prereleases out of releases/latest; this stub has no such
            // flags, so any subfolder can be returned.
            if (parts.Length == 5 && parts[3] == "releases" && parts[4] == "latest")
            {
                // Последний релиз - папка с самым новым временем записи.
                DirectoryInfo release = Directory.Exists(repo)
                    ? new DirectoryInfo(repo).GetDirectories().OrderByDescending(d => d.LastWriteTimeUtc).FirstOrDefault()
                    : null;
                if (release == null)
                {
                    NotFound(context);
                    return;
                }

                // Only tag_name, zipball_url and each asset's browser_download_url are sent, while
                // GitHub's release object has many more fields, such as name, body and asset ids
                // and sizes.
                string json = JsonSerializer.Serialize(new
                {
                    tag_name = release.Name,
                    assets = release.GetFiles().Select(f => new { browser_download_url = $"{repoUrl}/download/{release.Name}/{f.Name}" }),
                    zipball_url = $"{repoUrl}/zipball/{release.Name}"
                });
                Send(context, Encoding.UTF8.GetBytes(json));
            }
            else if (parts.Length == 5 && parts[3] == "zipball" && Directory.Exists(Path.Combine(tag, "source")))
            {
                // Как у GitHub, архив исходников держит всё в одной папке верхнего уровня.
                using (MemoryStream zip = new MemoryStream())
                {
                    ZipFile.CreateFromDirectory(Path.Combine(tag, "source"), zip, CompressionLevel.Optimal, true);
                    Send(context, zip.ToArray());
                }
            }
            else if (parts.Length == 6 && parts[3] == "download" && File.Exists(Path.Combine(tag, parts[5])))
            {
                Send(context, File.ReadAllBytes(Path.Combine(tag, parts[5])));
            }
            else
            {
                NotFound(context);
            }
        }

        private static void NotFound(HttpListenerContext context)
        {
            context.Response.StatusCode = 404;
            Send(context, Encoding.UTF8.GetBytes("{\"message\": \"Not Found\"}"));
        }

        private static void Send(HttpListenerContext context, byte[] body)
        {
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
