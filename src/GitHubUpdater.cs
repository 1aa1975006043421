/*
 * Checks a GitHub repository's latest release and installs it when its tag differs from the
 * built-in version. CheckForUpdatesAsync fetches the release JSON once and reads both the tag and
 * a download link from that same string. It then hands the link to DownloadAndUpdateAsync, which
 * downloads a zip to the temp folder and unpacks it beside the application. It then starts
 * Updater.exe from the unpacked files with elevation requested and ends the current process. Each
 * step writes progress to Console, and failures are logged and rethrown so the caller sees them.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Threading.Tasks;
public class GitHubUpdater
{
    private static readonly string GitHubRepo = "sample-owner/GitUpdater";
    private static readonly string CurrentVersion = "v1.0.0";
    /// <summary>
    /// The API base comes from GITHUB_API_URL when that variable is set; otherwise the public
    /// GitHub API is used. The request path is appended directly after it.
    /// </summary>
    private static readonly string GitHubApiUrl = Environment.GetEnvironmentVariable("GITHUB_API_URL") ?? "https://api.github.com";

    public static async Task CheckForUpdatesAsync()
    {
        // All progress goes through Console, so a caller that redirects Console.Out collects these
        // messages; UTF-8 output keeps the Cyrillic text intact.
        Console.OutputEncoding = System.Text.Encoding.UTF8;

        using (HttpClient client = new HttpClient())
        {
            // The GitHub API expects a User-Agent header on every request.
            client.DefaultRequestHeaders.Add("User-Agent", "GitUpdater");

            try
            {
                string release = await GetLatestReleaseAsync(client);
                string latestVersion = ExtractVersionFromRelease(release);
                string downloadUrl = ExtractDownloadUrlFromRelease(release);

                Console.WriteLine($"Текущая версия: {CurrentVersion}, Последняя версия: {latestVersion}");

                // This is plain string inequality, not version ordering: a tag of "v0.9.0", or
                // "V1.0.0", also starts a download.
                if (latestVersion != CurrentVersion)
                {
                    Console.WriteLine("Доступно обновление. Начинается загрузка...");
                    // On success DownloadAndUpdateAsync exits the process, so nothing after this
                    // call runs, in this method or in its caller.
                    await DownloadAndUpdateAsync(downloadUrl);
                }
                else
                {
                    Console.WriteLine("Вы используете последнюю версию.");
                }
            }
            catch (HttpRequestException ex)
            {
                Console.WriteLine($"Ошибка при подключении к GitHub API: {ex.Message}");
                throw;
            }
            catch (UnauthorizedAccessException ex)
            {
                Console.WriteLine($"Ошибка доступа к файлам или директориям: {ex.Message}");
                throw;
            }
            catch (FileNotFoundException ex)
            {
                // Raised by RunUpdaterAsync when the unpacked update has no Updater.exe.
                Console.WriteLine($"Файл обновления не найден: {ex.Message}");
                throw;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Произошла ошибка при проверке обновлений: {ex.Message}");
                throw;
            }
        }
    }

    /// <summary>
    /// A non-success status throws in EnsureSuccessStatusCode. Every failure is logged and rethrown
    /// as a new Exception that keeps the original as InnerException.
    /// </summary>
    private static async Task<string> GetLatestReleaseAsync(HttpClient client)
    {
        try
        {
            HttpResponseMessage response = await client.GetAsync($"{GitHubApiUrl}/repos/{GitHubRepo}/releases/latest");
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Ошибка при получении данных с GitHub: {ex.Message}");
            throw new Exception("Не удалось получить данные о последнем релизе.", ex);
        }
    }

    /// <summary>
    /// A missing tag_name throws KeyNotFoundException, and malformed JSON throws JsonException.
    /// </summary>
    private static string ExtractVersionFromRelease(string releaseData)
    {
        using var doc = JsonDocument.Parse(releaseData);
        var root = doc.RootElement;
        return root.GetProperty("tag_name").GetString();
    }

    private static string ExtractDownloadUrlFromRelease(string releaseData)
    {
        // The release JSON is parsed a second time here.
        using var doc = JsonDocument.Parse(releaseData);
        var root = doc.RootElement;

        // Пробуем получить ссылку на скачивание из ассетов (если есть)
        if (root.TryGetProperty("assets", out var assets) && assets.GetArrayLength() > 0)
        {
            // Only the first asset is used: with assets [a.zip, b.zip] the result is a.zip's
            // browser_download_url. Whatever is downloaded is later treated as a zip archive.
            var asset = assets[0];
            return asset.GetProperty("browser_download_url").GetString();
        }

        // Если ассетов нет, используем ссылку на zipball (архив репозитория)
        return root.GetProperty("zipball_url").GetString();
    }

    private static async Task DownloadAndUpdateAsync(string url)
    {
        // Both paths are fixed, so each run overwrites the previous update.zip and replaces the
        // whole update folder.
        string tempFile = Path.Combine(Path.GetTempPath(), "update.zip");
        string extractPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update");

        try
        {
            await DownloadFileAsync(url, tempFile);
            ExtractZip(tempFile, extractPath);
            // Архив репозитория (zipball) держит всё в одной папке верхнего уровня: обновление лежит в ней.
            string[] extracted = Directory.GetFileSystemEntries(extractPath);
            // A zipball unpacks to update/owner-repo-hash/..., a single directory, so Updater.exe
            // is looked for inside it. An archive with several top-level entries uses update
            // itself.
            await RunUpdaterAsync(extracted.Length == 1 && Directory.Exists(extracted[0]) ? extracted[0] : extractPath);
            // Runs right after Updater.exe is launched, without waiting for it, ending this
            // process with code 0.
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Ошибка при загрузке или установке обновления: {ex.Message}");
            throw;
        }
    }

    private static async Task DownloadFileAsync(string url, string filePath)
    {
        using (System.Net.WebClient client = new System.Net.WebClient())
        {
            try
            {
                await client.DownloadFileTaskAsync(new Uri(url), filePath);
                Console.WriteLine("Обновление скачано.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Ошибка при скачивании файла: {ex.Message}");
                throw;
            }
        }
    }

    private static void ExtractZip(string zipFilePath, string extractPath)
    {
        try
        {
            // ExtractToDirectory without overwrite fails on existing files, so the old folder is
            // removed first.
            if (Directory.Exists(extractPath))
            {
                Directory.Delete(extractPath, true);
            }

            ZipFile.ExtractToDirectory(zipFilePath, extractPath);
            Console.WriteLine("Обновление распаковано.");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Ошибка при распаковке архива: {ex.Message}");
            throw;
        }
    }

    private static async Task RunUpdaterAsync(string extractPath)
    {
        try
        {
            string updaterPath = Path.Combine(extractPath, "Updater.exe");
            if (!File.Exists(updaterPath))
            {
                throw new FileNotFoundException("Обновляющий файл не найден.");
            }

            Process.Start(new ProcessStartInfo
            {
                FileName = updaterPath,
                Arguments = $"--update \"{extractPath.TrimEnd('\\')}\"",
                UseShellExecute = true,
                Verb = "runas" // Запуск с правами администратора
            });

            Console.WriteLine("Запуск процесса обновления...");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Ошибка при запуске процесса обновления: {ex.Message}");
            throw;
        }
    }
}
