/*
 * Builds the list of local jar paths for a Fabric game instance by walking Maven coordinates,
 * saving each .pom and .jar into a libraries folder and following the dependencies each pom
 * declares. BuildAsync supplies coordinates in a fixed order: pinned versions first, then the
 * loader profile fetched over HTTP, then the loader and intermediary artifacts, then the vanilla
 * version JSON filtered by OS rules. Every coordinate goes through ProcessDependencyAsync, which
 * filters by group, applies pins, skips artifacts already seen and appends to one shared classpath
 * list, so the first version seen for an artifact is the one kept. Coordinates with a native
 * classifier branch off to ProcessNativeAsync. State accumulates per instance, so a second
 * BuildAsync on the same object skips every artifact already seen and returns the accumulated
 * list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace MinecraftLauncher;

/// <summary>
/// Резолвер для Fabric-инстанса. Собирает classpath (рекурсивно разрешая .pom
/// через Maven Central, libraries.minecraft.net, Fabric Maven) и скачивает
/// нативные библиотеки (natives-windows).
///
/// Использует "белый список" групп библиотек и принудительный пиннинг
/// версий отдельных библиотек.
/// </summary>
public class ClasspathBuilder
{
    /// <summary>
    /// One static client is shared by every instance and every request, including the profile
    /// fetch.
    /// </summary>
    private static readonly HttpClient HttpClient = new HttpClient();
    
    /// <summary>
    /// Re-read on every access: when the mirror environment variable is set, it replaces the whole
    /// list and becomes the only source; otherwise the repositories are tried in this order and the
    /// first success wins. Entries end with a slash because relative paths are appended to them
    /// directly.
    /// </summary>
    private static string[] Repositories => Environment.GetEnvironmentVariable("LANVORIX_MIRROR") is { } mirror ? new[] { mirror } : new[]
    {
        "https://maven.fabricmc.net/",
        "https://repo1.maven.org/maven2/",
        "https://libraries.minecraft.net/",
        "https://maven.minecraftforge.net/"
    };

    private readonly string _librariesDir;
    /// <summary>
    /// Holds keys already handled: groupId:artifactId for jars and groupId:artifactId:classifier
    /// for natives. The version is not part of the key, so a later coordinate for the same artifact
    /// with another version returns at once.
    /// </summary>
    private readonly HashSet<string> _processedArtifacts = new();
    /// <summary>
    /// Kept in insertion order, which becomes the returned classpath order; Source is the
    /// repository a file came from, or "cache" when it was already on disk.
    /// </summary>
    private readonly List<(string Coord, string LocalPath, string Source)> _classpath = new();

    public ClasspathBuilder(string baseDirectory)
    {
        // The root folder is created up front; the download helpers only create the per-artifact
        // subfolders under it.
        _librariesDir = Path.Combine(baseDirectory, "libraries");
        Directory.CreateDirectory(_librariesDir);
    }

    /// <summary>
    /// Группы (groupId и их подпакеты), которые имеют право попасть в classpath.
    /// Всё остальное билдер полностью пропускает.
    /// </summary>
    private static readonly string[] AllowedGroupPrefixes = new[]
    {
        // Fabric стек
        "net.fabricmc",
        "org.ow2.asm",
        "org.spongepowered",           // mixin
        // Vanilla-зависимости
        "com.google.code.gson",
        "com.google.guava",
        "com.google.code.findbugs",
        "org.apache.commons",
        "commons-io",
        "commons-codec",
        "org.slf4j",
        "org.apache.logging.log4j",
        "org.lwjgl",
        "com.mojang",
        "net.minecraft",
        "it.unimi",                    // fastutil
        "org.jetbrains",               // annotations
        "org.joml",                    // math
        "ca.weblite",                  // java-objc-bridge (macos)
        "com.github.jnr",
        "org.checkerframework",
        "com.google.errorprone",
        "com.google.j2objc",
        "org.jspecify",
        "org.jetbrains.kotlin",
        "org.jetbrains.kotlinx",
        "net.java.dev.jna",
        "io.netty",
        "oshi",
        "com.github.oshi",
        "org.apache.httpcomponents",
        "net.sf.jopt-simple",
        "com.ibm.icu"
    };
    /// <summary>
    /// Жёсткий пиннинг версий, даже если транзитивные pom'ы
    /// тянут иначе. Ключ — "groupId:artifactId", значение — закреплённая
    /// версия.
    /// </summary>
    private static readonly Dictionary<string, string> ForcedVersions = new()
    {
        { "com.google.code.gson:gson", "2.10.1" },
        { "com.google.guava:guava", "32.1.2-jre" },
        { "com.google.guava:failureaccess", "1.0.1" },
        { "org.apache.commons:commons-lang3", "3.14.0" },
        { "commons-io:commons-io", "2.15.1" },
        { "commons-codec:commons-codec", "1.16.1" },
        { "org.slf4j:slf4j-api", "2.0.9" },
        { "org.apache.logging.log4j:log4j-api", "2.22.1" },
        { "org.apache.logging.log4j:log4j-core", "2.22.1" },
        { "net.sf.jopt-simple:jopt-simple", "5.0.4" },
        { "com.ibm.icu:icu4j", "73.2" },
    };

    /// <summary>
    /// Returns the local paths in the order they were added. The two version strings go into the
    /// profile URL and into the fabric-loader and intermediary coordinates. A failed profile
    /// request or malformed JSON throws out of this method, and so does an IOException from a jar
    /// download, while a missing vanilla JSON only logs a warning.
    /// </summary>
    public async Task<List<string>> BuildAsync(string minecraftVersion, string loaderVersion, string vanillaJsonPath)
    {
        Console.WriteLine($"[ClasspathBuilder] Сборка для MC {minecraftVersion} + Loader {loaderVersion}");

        // Закреплённые версии обрабатываем заранее, до транзитивных зависимостей.
        foreach (var kv in ForcedVersions)
        {
            // Because the processed set ignores versions, handling pins first makes the pinned
            // version the one recorded for these artifacts before any pom can request another.
            await ProcessDependencyAsync($"{kv.Key}:{kv.Value}");
        }

        // When the mirror variable is set it also replaces the metadata host, so the mirror must
        // serve this path too and its value must end with a slash.
        var profileUrl = $"{Environment.GetEnvironmentVariable("LANVORIX_MIRROR") ?? "https://meta.fabricmc.net/"}v2/versions/loader/{minecraftVersion}/{loaderVersion}/profile/json";
        var profileJson = await HttpClient.GetStringAsync(profileUrl);
        using var profileDoc = JsonDocument.Parse(profileJson);

        if (profileDoc.RootElement.TryGetProperty("libraries", out var libs) && libs.ValueKind == JsonValueKind.Array)
        {
            foreach (var lib in libs.EnumerateArray())
            {
                // Entries without a string name are skipped without a message.
                if (lib.TryGetProperty("name", out var nameEl) && nameEl.ValueKind == JsonValueKind.String)
                {
                    await ProcessDependencyAsync(nameEl.GetString()!);
                }
            }
        }

        // These come after the profile's libraries; if the profile already named the same
        // artifact, the version seen first is kept and this call returns at once.
        await ProcessDependencyAsync($"net.fabricmc:fabric-loader:{loaderVersion}");
        await ProcessDependencyAsync($"net.fabricmc:intermediary:{minecraftVersion}");

        if (File.Exists(vanillaJsonPath))
        {
            Console.WriteLine($"[ClasspathBuilder] Читаю vanilla libraries из {vanillaJsonPath}");
            var vanillaJson = File.ReadAllText(vanillaJsonPath);
            using var vanillaDoc = JsonDocument.Parse(vanillaJson);
            if (vanillaDoc.RootElement.TryGetProperty("libraries", out var vanillaLibs) && vanillaLibs.ValueKind == JsonValueKind.Array)
            {
                foreach (var lib in vanillaLibs.EnumerateArray())
                {
                    // A library without a rules array is always taken; with one, CheckRules
                    // decides for the current OS.
                    if (lib.TryGetProperty("rules", out var rulesEl) && rulesEl.ValueKind == JsonValueKind.Array)
                    {
                        if (!CheckRules(rulesEl)) continue;
                    }

                    if (lib.TryGetProperty("name", out var nameEl) && nameEl.ValueKind == JsonValueKind.String)
                    {
                        await ProcessDependencyAsync(nameEl.GetString()!);
                    }
                }
            }
        }
        else 
        {
            Console.WriteLine($"[ClasspathBuilder] WARN: не найден {vanillaJsonPath}");
        }

        // The count includes native jars as well as regular ones.
        Console.WriteLine($"\n[ClasspathBuilder] Готово. Всего библиотек: {_classpath.Count}");
        return _classpath.Select(x => x.LocalPath).ToList();
    }

    /// <summary>
    /// Walks the rules in order and lets each rule whose OS matches overwrite the verdict, so the
    /// last matching rule wins. The start value is false, so an empty array or one where no rule
    /// matches excludes the library. Example on Windows with [allow, disallow os=osx]: the first
    /// rule sets true, the osx rule does not match, and the result is true.
    /// </summary>
    private static bool CheckRules(JsonElement rules)
    {
        bool allowed = false;
        foreach (var rule in rules.EnumerateArray())
        {
            if (rule.ValueKind == JsonValueKind.Object)
            {
                // A rule without a string action counts as disallow.
                var action = rule.TryGetProperty("action", out var a) && a.ValueKind == JsonValueKind.String ? a.GetString() : "disallow";
                bool matchOS = true;
                if (rule.TryGetProperty("os", out var os) && os.ValueKind == JsonValueKind.Object)
                {
                    // Only the os name is examined; a missing or unrecognised name leaves matchOS
                    // true, so that rule applies on every OS.
                    var osName = os.TryGetProperty("name", out var on) && on.ValueKind == JsonValueKind.String ? on.GetString() : "";
                    if (osName == "windows" && !OperatingSystem.IsWindows()) matchOS = false;
                    if (osName == "linux" && !OperatingSystem.IsLinux()) matchOS = false;
                    if (osName == "osx" && !OperatingSystem.IsMacOS()) matchOS = false;
                }
                if (matchOS)
                {
                    if (action == "allow") allowed = true;
                    if (action == "disallow") allowed = false;
                }
            }
        }
        return allowed;
    }

    /// <summary>
    /// Handles one coordinate group:artifact:version with an optional classifier. It resolves the
    /// pom's dependencies depth-first before adding this artifact's own jar, so dependencies land
    /// earlier in the classpath than the artifacts that need them. Blank input or fewer than three
    /// parts is ignored, and five or more parts reaches the downloads, which accept only three
    /// parts and return null.
    /// </summary>
    private async Task ProcessDependencyAsync(string mavenCoord)
    {
        if (string.IsNullOrWhiteSpace(mavenCoord)) return;

        var parts = mavenCoord.Split(':');
        if (parts.Length < 3) return;

        var groupId = parts[0];
        var artifactId = parts[1];

        // ---- Нативки ----
        // Координаты с классификатором: скачиваем только natives-windows,
        // прочие классификаторы (natives-linux/macos) пропускаем.
        if (parts.Length == 4)
        {
            if (parts[3] == "natives-windows")
            {
                await ProcessNativeAsync(groupId, artifactId, parts[2], parts[3]);
            }
            // Every four-part coordinate returns here, so classifier coordinates bypass the group
            // filter and are never added as regular jars.
            return;
        }

        // Только разрешённые группы попадают в classpath. Остальное
        // режем сразу, без скачивания.
        if (!AllowedGroupPrefixes.Any(p =>
            groupId.Equals(p, StringComparison.OrdinalIgnoreCase) ||
            groupId.StartsWith(p + ".", StringComparison.OrdinalIgnoreCase)))
        {
            // Matching ignores case and is exact or at a dot boundary: "org.lwjgl" admits
            // "org.lwjgl" and "org.lwjgl.foo" but rejects "org.lwjglx". Rejected groups are not
            // marked processed and download nothing.
            return;
        }

        // Any version from the caller or a pom is replaced by the pin, so a pom asking for another
        // guava version gets 32.1.2-jre. parts is rebuilt so the project.version fallback below
        // sees the pinned value.
        var forcedKey = $"{groupId}:{artifactId}";
        if (ForcedVersions.TryGetValue(forcedKey, out var forcedVersion))
        {
            mavenCoord = $"{groupId}:{artifactId}:{forcedVersion}";
            parts = mavenCoord.Split(':');
        }

        var cacheKey = $"{groupId}:{artifactId}";
        // Marking before the pom is read breaks cycles: a dependency chain that leads back to this
        // artifact returns here instead of recursing forever.
        if (_processedArtifacts.Contains(cacheKey)) return;
        _processedArtifacts.Add(cacheKey);

        // A null result means no repository had the pom, or the coordinate did not have exactly
        // three parts; dependency resolution is skipped but the jar is still tried.
        var pomPath = await DownloadPomAsync(mavenCoord);
        if (pomPath != null)
        {
            try
            {
                var doc = XDocument.Load(pomPath);
                // Every element lookup uses the standard POM namespace, so a pom written without
                // it yields no properties, parent or dependencies.
                XNamespace ns = "http://maven.apache.org/POM/4.0.0";
                
                var properties = new Dictionary<string, string>();
                var propertiesEl = doc.Root?.Element(ns + "properties");
                if (propertiesEl != null)
                {
                    foreach (var prop in propertiesEl.Elements())
                    {
                        properties[prop.Name.LocalName] = prop.Value ?? "";
                    }
                }

                // Only one parent level is read, and a property defined in the child keeps its
                // value over the parent's. The parent pom is downloaded and cached, but its jar is
                // not added and it is not marked processed.
                var parentEl = doc.Root?.Element(ns + "parent");
                if (parentEl != null)
                {
                    var pGroupId = parentEl.Element(ns + "groupId")?.Value;
                    var pArtifactId = parentEl.Element(ns + "artifactId")?.Value;
                    var pVersion = parentEl.Element(ns + "version")?.Value;
                    if (pGroupId != null && pArtifactId != null && pVersion != null)
                    {
                        var parentCoord = $"{pGroupId}:{pArtifactId}:{pVersion}";
                        var parentPom = await DownloadPomAsync(parentCoord);
                        if (parentPom != null)
                        {
                            var parentDoc = XDocument.Load(parentPom);
                            var parentProps = parentDoc.Root?.Element(ns + "properties");
                            if (parentProps != null)
                            {
                                foreach (var prop in parentProps.Elements())
                                {
                                    if (!properties.ContainsKey(prop.Name.LocalName))
                                        properties[prop.Name.LocalName] = prop.Value ?? "";
                                }
                            }
                        }
                    }
                }

                // Maps groupId:artifactId to a version, used only when a dependency below omits
                // its own version; it is read from this pom alone.
                var dependencyManagement = new Dictionary<string, string>();
                var depMgmtEl = doc.Root?.Element(ns + "dependencyManagement");
                if (depMgmtEl != null)
                {
                    var depsEl = depMgmtEl.Element(ns + "dependencies");
                    if (depsEl != null)
                    {
                        foreach (var dep in depsEl.Elements(ns + "dependency"))
                        {
                            var gId = dep.Element(ns + "groupId")?.Value;
                            var aId = dep.Element(ns + "artifactId")?.Value;
                            var ver = dep.Element(ns + "version")?.Value;
                            if (gId != null && aId != null && ver != null)
                                dependencyManagement[$"{gId}:{aId}"] = ver;
                        }
                    }
                }

                foreach (var dep in doc.Root?.Element(ns + "dependencies")?.Elements(ns + "dependency") ?? Enumerable.Empty<XElement>())
                {
                    // An absent scope counts as compile, so compile and runtime dependencies are
                    // followed while test, provided and system ones are dropped.
                    var scope = dep.Element(ns + "scope")?.Value ?? "compile";
                    if (scope == "test" || scope == "provided" || scope == "system") continue;
                    
                    var optional = dep.Element(ns + "optional")?.Value ?? "false";
                    if (optional.Equals("true", StringComparison.OrdinalIgnoreCase)) continue;

                    var depGroupId = dep.Element(ns + "groupId")?.Value;
                    var depArtifactId = dep.Element(ns + "artifactId")?.Value;
                    var depVersion = dep.Element(ns + "version")?.Value;

                    // A dependency with no groupId or artifactId cannot form a coordinate; a
                    // missing version may still come from dependencyManagement.
                    if (depGroupId == null || depArtifactId == null) continue;

                    if (string.IsNullOrEmpty(depVersion))
                    {
                        if (dependencyManagement.TryGetValue($"{depGroupId}:{depArtifactId}", out var managedVersion))
                            depVersion = managedVersion;
                    }

                    // Only a version that is entirely one placeholder is resolved:
                    // "${guava.version}" gives the key "guava.version" (from index 2, length minus
                    // 3), which is looked up in the merged properties. project.version and
                    // pom.version fall back to this artifact's own version; any other unresolved
                    // placeholder is passed on unchanged as the version.
                    if (!string.IsNullOrEmpty(depVersion) && depVersion.StartsWith("${") && depVersion.EndsWith("}"))
                    {
                        var prop = depVersion.Substring(2, depVersion.Length - 3);
                        if (properties.TryGetValue(prop, out var resolved))
                        {
                            depVersion = resolved;
                        }
                        else if (prop == "project.version" || prop == "pom.version")
                        {
                            depVersion = parts[2];
                        }
                    }

                    // A dependency still without a version after these lookups is dropped.
                    if (!string.IsNullOrEmpty(depVersion))
                        await ProcessDependencyAsync($"{depGroupId}:{depArtifactId}:{depVersion}");
                }
            }
            catch (System.Xml.XmlException)
            {
                // Игнорируем ошибки парсинга пом-файла (иногда в pom бывают уродливые теги или non-standard формат)
            }
        }

        // The jar is fetched even when the pom was missing or only XML parsing failed. An
        // IOException from a jar download, here or in a nested call, is not caught and aborts the
        // whole build. The Coord check prevents a second entry for the same coordinate string.
        var jarPath = await DownloadJarAsync(mavenCoord);
        if (jarPath != null && !_classpath.Any(x => x.Coord == mavenCoord))
        {
            _classpath.Add((mavenCoord, jarPath.Value.Path, jarPath.Value.Source));
        }
    }

    /// <summary>
    /// Downloads a classifier jar into the same Maven layout: group g, artifact a, version v and
    /// classifier natives-windows give g-as-path/a/v/a-v-natives-windows.jar. Entries are
    /// deduplicated by group, artifact and classifier, so the version of the first request wins.
    /// </summary>
    private async Task ProcessNativeAsync(string groupId, string artifactId, string version, string classifier)
    {
        var key = $"{groupId}:{artifactId}:{classifier}";
        if (_processedArtifacts.Contains(key)) return;
        _processedArtifacts.Add(key);

        var nativeFileName = $"{artifactId}-{version}-{classifier}.jar";
        var groupPath = groupId.Replace('.', '/');
        var nativeUrlPath = $"{groupPath}/{artifactId}/{version}/{nativeFileName}";
        // Converting the URL path to local separators makes the cache mirror the repository
        // layout.
        var nativeLocalPath = Path.Combine(_librariesDir, nativeUrlPath.Replace('/', Path.DirectorySeparatorChar));

        if (File.Exists(nativeLocalPath))
        {
            // Нативка находится в кэше.
            // Если её нет в classpath — добавляем.
            if (!_classpath.Any(x => x.LocalPath == nativeLocalPath))
            {
                _classpath.Add(($"{groupId}:{artifactId}:{version}:{classifier}", nativeLocalPath, "cache"));
                Console.WriteLine($"[ClasspathBuilder] Native из кэша: {nativeFileName}");
            }
            return;
        }

        Exception? error = null;
        // Repositories are tried in order; the first success status writes the file, records that
        // repository as the source and returns.
        foreach (var repo in Repositories)
        {
            var downloadUrl = repo + nativeUrlPath;
            try
            {
                var response = await HttpClient.GetAsync(downloadUrl);
                if (response.IsSuccessStatusCode)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(nativeLocalPath)!);
                    using (var fs = File.Create(nativeLocalPath))
                    {
                        await response.Content.CopyToAsync(fs);
                        _classpath.Add(($"{groupId}:{artifactId}:{version}:{classifier}", nativeLocalPath, repo));
                        Console.WriteLine($"[ClasspathBuilder] Native скачан: {nativeFileName} (из {repo})");
                        return;
                    }
                }
            }
            catch (Exception ex) { error = ex; }
        }
        // Throws only if some repository raised an exception and none succeeded. If every
        // repository just answered with an error status, the native is logged as missing and the
        // build continues without it.
        if (error != null) throw new IOException($"Не удалось скачать натив {nativeFileName}: {error.Message}", error);
        Console.WriteLine($"[ClasspathBuilder] Не удалось скачать натив: {nativeFileName}");
    }

    /// <summary>
    /// Returns the cached pom path when the file exists, without any request; otherwise it returns
    /// the path written from the first repository that answers with success. Every exception is
    /// swallowed, and the result is null when nothing succeeds or the coordinate does not have
    /// exactly three parts.
    /// </summary>
    private async Task<string?> DownloadPomAsync(string mavenCoord)
    {
        var parts = mavenCoord.Split(':');
        if (parts.Length != 3) return null;

        var groupId = parts[0];
        var artifactId = parts[1];
        var version = parts[2];

        var pomFile = artifactId + "-" + version + ".pom";
        var groupPath = groupId.Replace('.', '/');
        var relativePath = $"{groupPath}/{artifactId}/{version}/{pomFile}";
        var localPath = Path.Combine(_librariesDir, groupPath, artifactId, version, pomFile);

        if (File.Exists(localPath)) return localPath;

        foreach (var repo in Repositories)
        {
            var downloadUrl = $"{repo}{relativePath}";
            try
            {
                var response = await HttpClient.GetAsync(downloadUrl);
                if (response.IsSuccessStatusCode)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
                    using (var fs = File.Create(localPath))
                    {
                        await response.Content.CopyToAsync(fs);
                        return localPath;
                    }
                }
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Returns the jar path with its source, either "cache" or the repository used. It returns null
    /// when every repository answered with an error status, and throws IOException when at least
    /// one attempt raised an exception and none succeeded.
    /// </summary>
    private async Task<(string Path, string Source)?> DownloadJarAsync(string mavenCoord)
    {
        var parts = mavenCoord.Split(':');
        if (parts.Length != 3) return null;

        var groupId = parts[0];
        var artifactId = parts[1];
        var version = parts[2];

        var jarFile = artifactId + "-" + version + ".jar";
        var groupPath = groupId.Replace('.', '/');
        var relativePath = $"{groupPath}/{artifactId}/{version}/{jarFile}";
        var localPath = Path.Combine(_librariesDir, groupPath, artifactId, version, jarFile);

        // No request is made when the file already exists at the expected path.
        if (File.Exists(localPath)) return (localPath, "cache");

        Exception? error = null;
        foreach (var repo in Repositories)
        {
            var downloadUrl = $"{repo}{relativePath}";
            try
            {
                var response = await HttpClient.GetAsync(downloadUrl);
                if (response.IsSuccessStatusCode)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
                    using (var fs = File.Create(localPath))
                    {
                        await response.Content.CopyToAsync(fs);
                        return (localPath, repo);
                    }
                }
            }
            catch (Exception ex) { error = ex; }
        }
        if (error != null) throw new IOException($"Не удалось скачать {jarFile}: {error.Message}", error);
        return null;
    }
}
