/*
 * Finds and downloads the newest plugin package, a .yak file, and reports whether it is newer than
 * the running build. Both entry points try the latest release of a fixed public GitHub repository
 * first. If that request throws or finds no release, they fall back to a Gitea generic-package
 * registry, reached with Basic credentials from environment variables or a local config file. The
 * current version comes from a build-info JSON file next to the assembly, or else from the
 * assembly version. Downloads go to the user's Downloads folder and are then revealed with `open
 * -R`. A JSON record model for history entries is declared alongside.
 */
using System;
using System.Drawing;
using Eto.Drawing;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Diagnostics;
using System.Threading;
using Newtonsoft.Json;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.UI;
using Rhino.Input.Custom;

using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace ModelingCommands
{
    /// <summary>
    /// Deserialized by Newtonsoft from a build-info file. Each property defaults to an empty
    /// string, so a missing key reads as blank, and GetUpdateStatus then treats that version as
    /// absent and falls back.
    /// </summary>
    internal sealed class PluginPackageBuildInfo
    {
        [Newtonsoft.Json.JsonProperty("projectVersion")]
        public string ProjectVersion { get; set; } = string.Empty;

        [Newtonsoft.Json.JsonProperty("registryVersion")]
        public string RegistryVersion { get; set; } = string.Empty;

        [Newtonsoft.Json.JsonProperty("gitCommit")]
        public string GitCommit { get; set; } = string.Empty;

        [Newtonsoft.Json.JsonProperty("gitCommitShort")]
        public string GitCommitShort { get; set; } = string.Empty;
    }

    /// <summary>
    /// Enabled is true when Gitea credentials exist or GitHub returned a release. HasUpdate is set
    /// only after a remote version was fetched and compared.
    /// </summary>
    internal sealed class PluginUpdateStatus
    {
        public bool Enabled { get; set; }
        public bool HasUpdate { get; set; }
        public string Message { get; set; } = string.Empty;
        public string CurrentVersion { get; set; } = string.Empty;
        public string CurrentRegistryVersion { get; set; } = string.Empty;
        public string LatestVersion { get; set; } = string.Empty;
        public string LatestPackageFile { get; set; } = string.Empty;
        public string PackagePageUrl { get; set; } = string.Empty;
    }

    /// <summary>
    /// On failure only Success and Message are filled; the path, name and version stay empty.
    /// </summary>
    internal sealed class PluginDownloadResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public string FilePath { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public string LatestVersion { get; set; } = string.Empty;
    }

    /// <summary>
    /// Every network call here blocks on GetAwaiter().GetResult(). A caller on the UI thread
    /// therefore waits up to the client timeout for each request made.
    /// </summary>
    internal static class PluginUpdateService
    {
        /// <summary>
        /// These defaults apply when neither the environment nor the local config gives a base URL,
        /// owner or package name. BuildPackagePageUrl also uses them when there are no credentials.
        /// </summary>
        private const string DefaultPackageBaseUrl = "https://gitea.valtalix.com";
        private const string DefaultPackageOwner = "quavevik";
        private const string DefaultPackageName = "huatu";
        /// <summary>
        /// The GitHub owner and repository are fixed here; they are not read from the environment
        /// or the config file.
        /// </summary>
        private const string DefaultPublicGithubOwner = "quavevik";
        private const string DefaultPublicGithubRepo = "HTJrhino-plugin";
        /// <summary>
        /// A single shared client is reused for every request. The 20 second timeout applies to
        /// each request separately.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        /// <summary>
        /// Matches `key = 'value'` or `key = "value"` with optional spaces, so `Owner = "team"`
        /// yields key Owner and value team. Unquoted values and lines with trailing text do not
        /// match and are skipped. A value cannot contain a quote character.
        /// </summary>
        private static readonly Regex ConfigLinePattern = new Regex(@"^\s*(?<key>[^\s=]+)\s*=\s*['""](?<value>[^'""]*)['""]\s*$", RegexOptions.Compiled);

        /// <summary>
        /// Credentials and build info are loaded before the GitHub check, so the status already has
        /// a current version and a default page URL if every remote step fails.
        /// </summary>
        internal static PluginUpdateStatus GetUpdateStatus()
        {
            var credentials = TryLoadCredentials();
            var buildInfo = LoadLocalBuildInfo();
            // A build-info file that parsed but has a blank projectVersion still falls back to the
            // assembly version here.
            var currentVersion = string.IsNullOrWhiteSpace(buildInfo.ProjectVersion) ? ResolveAssemblyVersion() : buildInfo.ProjectVersion;
            // Comparisons use the registry version; the project version is only reported.
            var currentRegistryVersion = string.IsNullOrWhiteSpace(buildInfo.RegistryVersion) ? currentVersion : buildInfo.RegistryVersion;

            // PackagePageUrl starts as the version-less package page. With null credentials it is
            // built from the defaults.
            var status = new PluginUpdateStatus
            {
                Enabled = credentials != null,
                CurrentVersion = currentVersion,
                CurrentRegistryVersion = currentRegistryVersion,
                PackagePageUrl = BuildPackagePageUrl(credentials)
            };

            try
            {
                // Null means GitHub answered 404. HTTP errors, bad JSON and a missing .yak asset
                // throw instead and land in the empty catch below.
                var githubRelease = TryFetchGithubLatestRelease();
                if (githubRelease != null)
                {
                    // Set to true even when no Gitea credentials exist, because the GitHub request
                    // needs none.
                    status.Enabled = true;
                    status.LatestVersion = githubRelease.Version;
                    status.LatestPackageFile = githubRelease.FileName;
                    status.PackagePageUrl = githubRelease.ReleasePageUrl;
                    status.HasUpdate = IsRemoteVersionNewer(currentRegistryVersion, githubRelease.Version);
                    status.Message = status.HasUpdate
                        ? $"发现 GitHub 新版本 {githubRelease.Version}，点击可下载最新版插件。"
                        : $"当前已是 GitHub 最新版本 {githubRelease.Version}。";
                    return status;
                }
            }
            catch
            {
                // GitHub 公有源尚未就绪时，回退到 Gitea package 检查。
            }

            // Reached when GitHub returned null or threw. Without credentials there is no second
            // source to ask.
            if (credentials == null)
            {
                status.Message = "GitHub 公有插件仓库尚未就绪，且本机未配置 Gitea package 凭据，无法检查更新。";
                return status;
            }

            try
            {
                // Throws on an HTTP failure, a blank version or no .yak file. The exception text
                // becomes the status message in the catch.
                var latest = FetchLatestPackage(credentials);
                status.LatestVersion = latest.Version;
                status.LatestPackageFile = latest.FileName;
                // Once the version is known, the page URL points at that version.
                status.PackagePageUrl = BuildPackagePageUrl(credentials, latest.Version);
                status.HasUpdate = IsRemoteVersionNewer(currentRegistryVersion, latest.Version);
                status.Message = status.HasUpdate
                    ? $"发现新版本 {latest.Version}，点击可下载最新版插件。"
                    : $"当前已是最新版本 {latest.Version}。";
            }
            catch (Exception ex)
            {
                status.Message = $"检查更新失败：{ex.Message}";
            }

            return status;
        }

        /// <summary>
        /// Follows the same source order as GetUpdateStatus but fetches the release again, so the
        /// two calls can see different latest versions. Any exception in the GitHub branch,
        /// including a failed download or file write, falls through to the Gitea path.
        /// </summary>
        internal static PluginDownloadResult DownloadLatestPackage()
        {
            try
            {
                var githubRelease = TryFetchGithubLatestRelease();
                if (githubRelease != null)
                {
                    var githubBytes = DownloadPackageFromUrl(githubRelease.DownloadUrl);
                    // WriteToDownloads never overwrites an existing file; it picks a timestamped
                    // name instead.
                    var githubSavedPath = WriteToDownloads(githubRelease.FileName, githubBytes);
                    // Failure to reveal the file does not affect the success result.
                    TryRevealDownloadedFile(githubSavedPath);
                    return new PluginDownloadResult
                    {
                        Success = true,
                        Message = $"已从 GitHub 下载最新版插件到 {githubSavedPath}",
                        FilePath = githubSavedPath,
                        FileName = githubRelease.FileName,
                        LatestVersion = githubRelease.Version
                    };
                }
            }
            catch
            {
                // GitHub 公有源不可用时，保留 Gitea package 下载链路。
            }

            // Credentials are read only after the GitHub path gave no result.
            var credentials = TryLoadCredentials();
            if (credentials == null)
            {
                return new PluginDownloadResult
                {
                    Success = false,
                    Message = "未配置 Gitea package 凭据，无法下载更新。"
                };
            }

            try
            {
                var latest = FetchLatestPackage(credentials);
                // Uses the exact file name from the registry's file listing, so the download URL
                // matches a listed file.
                var bytes = DownloadPackage(credentials, latest.Version, latest.FileName);
                var savedPath = WriteToDownloads(latest.FileName, bytes);
                TryRevealDownloadedFile(savedPath);
                return new PluginDownloadResult
                {
                    Success = true,
                    Message = $"已下载最新版插件到 {savedPath}",
                    FilePath = savedPath,
                    FileName = latest.FileName,
                    LatestVersion = latest.Version
                };
            }
            catch (Exception ex)
            {
                return new PluginDownloadResult
                {
                    Success = false,
                    Message = $"下载最新版失败：{ex.Message}"
                };
            }
        }

        /// <summary>
        /// Null arguments become empty strings. TryLoadCredentials only builds one with a non-blank
        /// username and token and a defaulted base URL, owner and package name.
        /// </summary>
        private sealed class PluginPackageCredentials
        {
            public PluginPackageCredentials(string baseUrl, string owner, string packageName, string username, string token)
            {
                BaseUrl = baseUrl ?? string.Empty;
                Owner = owner ?? string.Empty;
                PackageName = packageName ?? string.Empty;
                Username = username ?? string.Empty;
                Token = token ?? string.Empty;
            }

            public string BaseUrl { get; }
            public string Owner { get; }
            public string PackageName { get; }
            public string Username { get; }
            public string Token { get; }
        }

        /// <summary>
        /// Only the version field of the latest-version response is read; other fields are ignored
        /// by Newtonsoft.
        /// </summary>
        private sealed class RemotePackageVersionDto
        {
            [Newtonsoft.Json.JsonProperty("version")]
            public string version { get; set; } = string.Empty;
        }

        /// <summary>
        /// One entry of the version's file listing; only the name is used to pick the .yak file.
        /// </summary>
        private sealed class RemotePackageFileDto
        {
            [Newtonsoft.Json.JsonProperty("name")]
            public string name { get; set; } = string.Empty;
        }

        /// <summary>
        /// The pair from FetchLatestPackage: the latest version and the .yak file name that
        /// DownloadPackage requests.
        /// </summary>
        private sealed class RemotePackageInfo
        {
            public RemotePackageInfo(string version, string fileName)
            {
                Version = version ?? string.Empty;
                FileName = fileName ?? string.Empty;
            }

            public string Version { get; }
            public string FileName { get; }
        }

        /// <summary>
        /// A subset of the GitHub release JSON. Fields not declared here are ignored during
        /// deserialization.
        /// </summary>
        private sealed class GithubLatestReleaseDto
        {
            [Newtonsoft.Json.JsonProperty("tag_name")]
            public string tag_name { get; set; } = string.Empty;

            [Newtonsoft.Json.JsonProperty("html_url")]
            public string html_url { get; set; } = string.Empty;

            [Newtonsoft.Json.JsonProperty("assets")]
            public GithubReleaseAssetDto[] assets { get; set; } = Array.Empty<GithubReleaseAssetDto>();
        }

        private sealed class GithubReleaseAssetDto
        {
            [Newtonsoft.Json.JsonProperty("name")]
            public string name { get; set; } = string.Empty;

            [Newtonsoft.Json.JsonProperty("browser_download_url")]
            public string browser_download_url { get; set; } = string.Empty;
        }

        /// <summary>
        /// Holds the release with its version already normalized, for example tag v1.4.0 stored as
        /// 1.4.0.
        /// </summary>
        private sealed class GithubReleaseInfo
        {
            public GithubReleaseInfo(string version, string fileName, string downloadUrl, string releasePageUrl)
            {
                Version = version ?? string.Empty;
                FileName = fileName ?? string.Empty;
                DownloadUrl = downloadUrl ?? string.Empty;
                ReleasePageUrl = releasePageUrl ?? string.Empty;
            }

            public string Version { get; }
            public string FileName { get; }
            public string DownloadUrl { get; }
            public string ReleasePageUrl { get; }
        }

        /// <summary>
        /// Returns null only on HTTP 404 and throws on every other failure; both callers wrap it in
        /// a catch-all. The GitHub API requires a User-Agent header, which is why one is always
        /// set.
        /// </summary>
        private static GithubReleaseInfo TryFetchGithubLatestRelease()
        {
            var requestUri = $"https://api.github.com/repos/{Uri.EscapeDataString(DefaultPublicGithubOwner)}/{Uri.EscapeDataString(DefaultPublicGithubRepo)}/releases/latest";
            using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
            request.Headers.UserAgent.ParseAdd("ModelingCommandsPlugin/1.0");
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            using var response = HttpClient.SendAsync(request).GetAwaiter().GetResult();
            // A 404 is treated as "no release available", so callers quietly move on to the Gitea
            // registry.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"GitHub latest release 请求失败：HTTP {(int)response.StatusCode}");
            }

            // JSON that deserializes to null, such as the literal null, is reported as an empty
            // response.
            var dto = Newtonsoft.Json.JsonConvert.DeserializeObject<GithubLatestReleaseDto>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            if (dto == null)
            {
                throw new InvalidOperationException("GitHub latest release 返回为空。");
            }

            // Takes the first asset whose name ends in .yak, ignoring case, so both a.yak and
            // B.YAK qualify. Assets are checked in the order GitHub lists them.
            var asset = dto.assets?.FirstOrDefault(x => x != null && x.name.EndsWith(".yak", StringComparison.OrdinalIgnoreCase));
            if (asset == null || string.IsNullOrWhiteSpace(asset.browser_download_url))
            {
                throw new InvalidOperationException("GitHub latest release 未找到 .yak 资产。");
            }

            // The tag is normalized, so v2.1.0 becomes 2.1.0. If the JSON sends a null html_url,
            // the repository's releases page is used instead.
            return new GithubReleaseInfo(
                NormalizeReleaseVersion(dto.tag_name),
                asset.name ?? string.Empty,
                asset.browser_download_url ?? string.Empty,
                dto.html_url ?? $"https://github.com/{DefaultPublicGithubOwner}/{DefaultPublicGithubRepo}/releases");
        }

        /// <summary>
        /// Tries the candidate paths in order and returns the first existing file that deserializes
        /// to a non-null object. A read or parse error on one file just moves on to the next. A
        /// file that parses but lacks version keys still wins, with blank fields.
        /// </summary>
        private static PluginPackageBuildInfo LoadLocalBuildInfo()
        {
            var paths = EnumerateBuildInfoPaths();
            foreach (var path in paths)
            {
                try
                {
                    if (!File.Exists(path))
                    {
                        continue;
                    }

                    var json = File.ReadAllText(path);
                    var buildInfo = JsonConvert.DeserializeObject<PluginPackageBuildInfo>(json);
                    if (buildInfo != null)
                    {
                        return buildInfo;
                    }
                }
                catch
                {
                    // ignore invalid local build file
                }
            }

            return new PluginPackageBuildInfo
            {
                ProjectVersion = ResolveAssemblyVersion(),
                RegistryVersion = ResolveAssemblyVersion()
            };
        }

        /// <summary>
        /// Version.ToString gives all four parts, for example 1.2.0.0. The result is "unknown" when
        /// the version is null or reading it throws.
        /// </summary>
        private static string ResolveAssemblyVersion()
        {
            try
            {
                return typeof(ModelingCommandsPlugin).Assembly.GetName().Version?.ToString() ?? "unknown";
            }
            catch
            {
                return "unknown";
            }
        }

        /// <summary>
        /// Paths are relative to the directory of the executing assembly. When that location cannot
        /// be found the array is empty, and LoadLocalBuildInfo falls back to the assembly version.
        /// </summary>
        private static string[] EnumerateBuildInfoPaths()
        {
            string loadedPath = null;
            try
            {
                loadedPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            }
            catch
            {
                loadedPath = null;
            }

            if (!string.IsNullOrWhiteSpace(loadedPath))
            {
                // The order sets priority: plugin-build-info.json first, then the latest-build and
                // latest-upload records.
                return new[]
                {
                    Path.Combine(loadedPath, "plugin-build-info.json"),
                    Path.Combine(loadedPath, "artifacts", "yak", "latest-build.json"),
                    Path.Combine(loadedPath, "artifacts", "yak", "latest-upload.json")
                };
            }

            return Array.Empty<string>();
        }

        /// <summary>
        /// The environment is read first, and the package-specific variable names win over the
        /// generic GITEA_USERNAME and GITEA_TOKEN. The local config is consulted only when the
        /// username or token is still blank. It then fills only blank fields, so environment values
        /// win field by field.
        /// </summary>
        private static PluginPackageCredentials TryLoadCredentials()
        {
            var baseUrl = Environment.GetEnvironmentVariable("GITEA_PACKAGE_BASE_URL") ?? string.Empty;
            var owner = Environment.GetEnvironmentVariable("GITEA_PACKAGE_OWNER") ?? string.Empty;
            var packageName = Environment.GetEnvironmentVariable("GITEA_PACKAGE_NAME") ?? string.Empty;
            var username = Environment.GetEnvironmentVariable("GITEA_PACKAGE_USERNAME")
                           ?? Environment.GetEnvironmentVariable("GITEA_USERNAME")
                           ?? string.Empty;
            var token = Environment.GetEnvironmentVariable("GITEA_PACKAGE_TOKEN")
                        ?? Environment.GetEnvironmentVariable("GITEA_TOKEN")
                        ?? string.Empty;

            // For example, if only GITEA_PACKAGE_OWNER is set, the config file supplies the
            // username, token, base URL and package name, and the owner stays the one from the
            // environment.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(token))
            {
                var localConfig = TryReadLocalConfig();
                baseUrl = string.IsNullOrWhiteSpace(baseUrl) ? localConfig.BaseUrl : baseUrl;
                owner = string.IsNullOrWhiteSpace(owner) ? localConfig.Owner : owner;
                packageName = string.IsNullOrWhiteSpace(packageName) ? localConfig.PackageName : packageName;
                username = string.IsNullOrWhiteSpace(username) ? localConfig.Username : username;
                token = string.IsNullOrWhiteSpace(token) ? localConfig.Token : token;
            }

            // When the config file is missing or unreadable, its fields are null. Those nulls
            // count as blank here, so the method returns null.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(token))
            {
                return null;
            }

            // Blank location fields fall back to the defaults; the username and token are never
            // defaulted.
            return new PluginPackageCredentials(
                string.IsNullOrWhiteSpace(baseUrl) ? DefaultPackageBaseUrl : baseUrl,
                string.IsNullOrWhiteSpace(owner) ? DefaultPackageOwner : owner,
                string.IsNullOrWhiteSpace(packageName) ? DefaultPackageName : packageName,
                username,
                token);
        }

        /// <summary>
        /// Reads .gitea-package.local.psd1 from the repository root line by line. It returns the
        /// default tuple, with every field null, when the file is missing or anything throws. A key
        /// that appears more than once keeps its last value, and unknown keys are ignored.
        /// </summary>
        private static (string BaseUrl, string Owner, string PackageName, string Username, string Token) TryReadLocalConfig()
        {
            try
            {
                // The root is the nearest ancestor folder holding the project file, or a fallback
                // folder; see ResolveRepositoryRoot.
                var repoRoot = ResolveRepositoryRoot();
                var path = System.IO.Path.Combine(repoRoot, ".gitea-package.local.psd1");
                if (!System.IO.File.Exists(path))
                {
                    return default;
                }

                var baseUrl = string.Empty;
                var owner = string.Empty;
                var packageName = string.Empty;
                var username = string.Empty;
                var token = string.Empty;

                foreach (var line in System.IO.File.ReadAllLines(path))
                {
                    var match = ConfigLinePattern.Match(line);
                    if (!match.Success)
                    {
                        continue;
                    }

                    var key = match.Groups["key"].Value;
                    var value = match.Groups["value"].Value;
                    // Keys match exactly and case-sensitively, so `token = '...'` is ignored.
                    switch (key)
                    {
                        case "BaseUrl":
                            baseUrl = value;
                            break;
                        case "Owner":
                            owner = value;
                            break;
                        case "PackageName":
                            packageName = value;
                            break;
                        case "Username":
                            username = value;
                            break;
                        case "Token":
                            token = value;
                            break;
                    }
                }

                return (baseUrl, owner, packageName, username, token);
            }
            catch
            {
                return default;
            }
        }

        /// <summary>
        /// Walks up from the assembly's folder until a folder contains ModelingCommands.csproj. For
        /// example, an assembly in /a/b/bin/Debug with the project in /a/b returns /a/b. With no
        /// match it returns the assembly folder, and if the assembly location is unknown it returns
        /// the current directory.
        /// </summary>
        private static string ResolveRepositoryRoot()
        {
            string loadedPath = null;
            try
            {
                loadedPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            }
            catch
            {
                loadedPath = null;
            }

            if (string.IsNullOrWhiteSpace(loadedPath))
            {
                return System.Environment.CurrentDirectory;
            }

            // loadedPath is known to be non-blank at this point.
            var current = loadedPath ?? string.Empty;
            while (!string.IsNullOrWhiteSpace(current))
            {
                if (File.Exists(System.IO.Path.Combine(current, "ModelingCommands.csproj")))
                {
                    return current;
                }

                // GetParent returns null at the filesystem root, which ends the walk.
                var parent = Directory.GetParent(current);
                if (parent == null)
                {
                    break;
                }
                current = parent.FullName;
            }

            return loadedPath ?? System.Environment.CurrentDirectory;
        }

        /// <summary>
        /// Makes two authenticated requests: one asks for the latest version, the next lists that
        /// version's files. The first .yak name found is returned with the version.
        /// </summary>
        private static RemotePackageInfo FetchLatestPackage(PluginPackageCredentials credentials)
        {
            // The owner and package name are escaped, and a trailing slash on the base URL is
            // trimmed to avoid a double slash.
            var requestUri = $"{credentials.BaseUrl.TrimEnd('/')}/api/v1/packages/{Uri.EscapeDataString(credentials.Owner)}/generic/{Uri.EscapeDataString(credentials.PackageName)}/-/latest";
            var latest = SendJson<RemotePackageVersionDto>(credentials, requestUri);
            if (string.IsNullOrWhiteSpace(latest.version))
            {
                throw new InvalidOperationException("远端未返回有效版本号。");
            }

            var filesUri = $"{credentials.BaseUrl.TrimEnd('/')}/api/v1/packages/{Uri.EscapeDataString(credentials.Owner)}/generic/{Uri.EscapeDataString(credentials.PackageName)}/{Uri.EscapeDataString(latest.version)}/files";
            var files = SendJson<RemotePackageFileDto[]>(credentials, filesUri);
            // The first .yak file in listing order is chosen, with case ignored.
            var file = files?.FirstOrDefault(x => x != null && x.name.EndsWith(".yak", StringComparison.OrdinalIgnoreCase));
            if (file == null || string.IsNullOrWhiteSpace(file.name))
            {
                throw new InvalidOperationException("远端最新版本没有找到可下载的 .yak 文件。");
            }

            return new RemotePackageInfo(latest.version, file.name);
        }

        /// <summary>
        /// Sends an authenticated GET for one file and holds the whole body in memory before it is
        /// written out.
        /// </summary>
        private static byte[] DownloadPackage(PluginPackageCredentials credentials, string version, string fileName)
        {
            var requestUri = $"{credentials.BaseUrl.TrimEnd('/')}/api/packages/{Uri.EscapeDataString(credentials.Owner)}/generic/{Uri.EscapeDataString(credentials.PackageName)}/{Uri.EscapeDataString(version)}/{Uri.EscapeDataString(fileName)}";
            using var request = BuildRequest(credentials, HttpMethod.Get, requestUri);
            using var response = HttpClient.SendAsync(request).GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"远端下载失败：HTTP {(int)response.StatusCode}");
            }
            return response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Sends no credentials and is used for the GitHub asset URL. The whole body is read into
        /// memory.
        /// </summary>
        private static byte[] DownloadPackageFromUrl(string url)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.UserAgent.ParseAdd("ModelingCommandsPlugin/1.0");
            using var response = HttpClient.SendAsync(request).GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"下载文件失败：HTTP {(int)response.StatusCode}");
            }
            return response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Reads the body before checking the status and throws on any non-success code. A body
        /// that deserializes to null also throws, so callers always get a non-null object.
        /// </summary>
        private static T SendJson<T>(PluginPackageCredentials credentials, string url)
        {
            using var request = BuildRequest(credentials, HttpMethod.Get, url);
            using var response = HttpClient.SendAsync(request).GetAwaiter().GetResult();
            var content = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"远端请求失败：HTTP {(int)response.StatusCode}");
            }

            var dto = JsonConvert.DeserializeObject<T>(content);
            if (dto == null)
            {
                throw new InvalidOperationException("远端返回了空 JSON。");
            }

            return dto;
        }

        /// <summary>
        /// Basic auth is the Base64 of the UTF-8 text "username:token". The caller owns the
        /// returned request and disposes it through its using declaration.
        /// </summary>
        private static HttpRequestMessage BuildRequest(PluginPackageCredentials credentials, HttpMethod method, string url)
        {
            var request = new HttpRequestMessage(method, url);
            var byteArray = Encoding.UTF8.GetBytes($"{credentials.Username}:{credentials.Token}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(byteArray));
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            return request;
        }

        /// <summary>
        /// Both inputs are normalized first. A blank latest version means no update, and a blank
        /// current version always means an update. When both parse as Version, they compare
        /// numerically, so 1.10.0 counts as newer than 1.9.0.
        /// </summary>
        private static bool IsRemoteVersionNewer(string currentVersion, string latestVersion)
        {
            var normalizedCurrent = NormalizeReleaseVersion(currentVersion);
            var normalizedLatest = NormalizeReleaseVersion(latestVersion);
            if (string.IsNullOrWhiteSpace(normalizedLatest))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(normalizedCurrent))
            {
                return true;
            }

            if (Version.TryParse(normalizedCurrent, out var current) && Version.TryParse(normalizedLatest, out var latest))
            {
                return latest > current;
            }

            // If either value fails to parse, any difference counts as newer. For example,
            // "unknown" against 1.3.0 gives true, and so does 1.3.0-beta against 1.3.0.
            return !string.Equals(normalizedCurrent, normalizedLatest, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Trims the text and drops one leading v or V, so " V2.0 " becomes 2.0 and null becomes an
        /// empty string.
        /// </summary>
        private static string NormalizeReleaseVersion(string value)
        {
            var text = (value ?? string.Empty).Trim();
            if (text.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(1);
            }
            return text;
        }

        /// <summary>
        /// Saves into the Downloads folder under the user profile and creates it if it is missing.
        /// If the name is taken, the local time is appended, giving name-yyyyMMdd-HHmmss.yak. The
        /// full saved path is returned.
        /// </summary>
        private static string WriteToDownloads(string fileName, byte[] bytes)
        {
            var downloadsDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            downloadsDir = Path.Combine(downloadsDir, "Downloads");
            Directory.CreateDirectory(downloadsDir);

            // A blank file name gets a fixed default name; any other name is only trimmed.
            var safeFileName = string.IsNullOrWhiteSpace(fileName) ? "huatu-latest.yak" : fileName.Trim();
            var savePath = Path.Combine(downloadsDir, safeFileName);
            if (File.Exists(savePath))
            {
                var baseName = Path.GetFileNameWithoutExtension(safeFileName);
                var extension = Path.GetExtension(safeFileName);
                var timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
                savePath = Path.Combine(downloadsDir, $"{baseName}-{timestamp}{extension}");
            }

            File.WriteAllBytes(savePath, bytes);
            return savePath;
        }

        /// <summary>
        /// With null credentials, the default base URL, owner and package are used. A blank version
        /// gives the package page, and a version adds one escaped path segment.
        /// </summary>
        private static string BuildPackagePageUrl(PluginPackageCredentials credentials, string version = null)
        {
            var baseUrl = credentials?.BaseUrl ?? DefaultPackageBaseUrl;
            var owner = credentials?.Owner ?? DefaultPackageOwner;
            var packageName = credentials?.PackageName ?? DefaultPackageName;
            var normalizedVersion = string.IsNullOrWhiteSpace(version) ? string.Empty : version.Trim();
            if (string.IsNullOrWhiteSpace(normalizedVersion))
            {
                return $"{baseUrl.TrimEnd('/')}/{Uri.EscapeDataString(owner)}/-/packages/generic/{Uri.EscapeDataString(packageName)}";
            }

            return $"{baseUrl.TrimEnd('/')}/{Uri.EscapeDataString(owner)}/-/packages/generic/{Uri.EscapeDataString(packageName)}/{Uri.EscapeDataString(normalizedVersion)}";
        }

        /// <summary>
        /// Runs `open -R` with the path, which on macOS reveals the file in Finder. ArgumentList
        /// passes the path as one argument, so spaces need no quoting. The process is not waited
        /// for, and its handle is disposed at once.
        /// </summary>
        private static void TryRevealDownloadedFile(string filePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                {
                    return;
                }

                var startInfo = new ProcessStartInfo
                {
                    FileName = "open",
                    UseShellExecute = false
                };
                startInfo.ArgumentList.Add("-R");
                startInfo.ArgumentList.Add(filePath);
                Process.Start(startInfo)?.Dispose();
            }
            catch
            {
                // 下载成功但定位失败时，不影响主流程。
            }
        }
    }

    /// <summary>
    /// AEA Expand history record model
    /// </summary>
    internal sealed class AeaExpandHistoryRecord
    {
        /// <summary>
        /// Each property maps to a snake_case JSON key through Newtonsoft attributes.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("id")]
        public string Id { get; set; } = string.Empty;

        [Newtonsoft.Json.JsonProperty("file_name")]
        public string FileName { get; set; } = string.Empty;

        [Newtonsoft.Json.JsonProperty("model_number")]
        public string ModelNumber { get; set; } = string.Empty;

        /// <summary>
        /// Not nullable, so a missing key leaves DateTime.MinValue, and a JSON null fails
        /// deserialization.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("order_time_utc")]
        public DateTime OrderTimeUtc { get; set; }

        /// <summary>
        /// The nullable times stay null when the key is absent or null, which keeps "not started"
        /// apart from a real time.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("start_time_utc")]
        public DateTime? StartTimeUtc { get; set; }

        [Newtonsoft.Json.JsonProperty("completed_time_utc")]
        public DateTime? CompletedTimeUtc { get; set; }

        /// <summary>
        /// The nullable numbers keep an absent value apart from a real zero.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("duration_seconds")]
        public double? DurationSeconds { get; set; }

        [Newtonsoft.Json.JsonProperty("area_square_meters")]
        public double? AreaSquareMeters { get; set; }

        [Newtonsoft.Json.JsonProperty("area_text")]
        public string AreaText { get; set; } = string.Empty;

        [Newtonsoft.Json.JsonProperty("weld_length_meters")]
        public double? WeldLengthMeters { get; set; }

        /// <summary>
        /// The counts are stored as nullable doubles, not integers, so fractional JSON numbers are
        /// accepted.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("bend_knife_count")]
        public double? BendKnifeCount { get; set; }

        [Newtonsoft.Json.JsonProperty("groove_count")]
        public double? GrooveCount { get; set; }

        [Newtonsoft.Json.JsonProperty("groove_length_meters")]
        public double? GrooveLengthMeters { get; set; }

        [Newtonsoft.Json.JsonProperty("has_arc_board")]
        public bool? HasArcBoard { get; set; }

        [Newtonsoft.Json.JsonProperty("blank_length_meters")]
        public double? BlankLengthMeters { get; set; }

        [Newtonsoft.Json.JsonProperty("blank_width_meters")]
        public double? BlankWidthMeters { get; set; }

        [Newtonsoft.Json.JsonProperty("blank_area_square_meters")]
        public double? BlankAreaSquareMeters { get; set; }

        [Newtonsoft.Json.JsonProperty("usable_area_square_meters")]
        public double? UsableAreaSquareMeters { get; set; }

        [Newtonsoft.Json.JsonProperty("pricing_area_square_meters")]
        public double? PricingAreaSquareMeters { get; set; }

        [Newtonsoft.Json.JsonProperty("cost_usd")]
        public double? CostUsd { get; set; }

        [Newtonsoft.Json.JsonProperty("cost_text")]
        public string CostText { get; set; } = string.Empty;

        /// <summary>
        /// A missing key leaves this count at 0.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("original_instance_count")]
        public int OriginalInstanceCount { get; set; }

        /// <summary>
        /// "USD" applies only when the key is absent; a value present in the JSON replaces it.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("currency")]
        public string Currency { get; set; } = "USD";

        [Newtonsoft.Json.JsonProperty("status")]
        public string Status { get; set; } = string.Empty;

        [Newtonsoft.Json.JsonProperty("billing_status")]
        public string BillingStatus { get; set; } = string.Empty;

        [Newtonsoft.Json.JsonProperty("job_id")]
        public string JobId { get; set; } = string.Empty;

        [Newtonsoft.Json.JsonProperty("batch_workpiece_id")]
        public string BatchWorkpieceId { get; set; } = string.Empty;

        [Newtonsoft.Json.JsonProperty("message")]
        public string Message { get; set; } = string.Empty;
    }
}
