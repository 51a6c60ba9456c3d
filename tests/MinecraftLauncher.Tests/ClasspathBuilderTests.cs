/*
 * Checks ClasspathBuilder.BuildAsync end to end. Each test writes a tiny Maven tree of pom and jar
 * files, serves it through FabricMavenStub, sets LANVORIX_MIRROR to the server's address, and
 * compares the returned paths with where the jars should land under the game folder's libraries.
 * The cases cover the loader profile with its transitive pom dependencies; Maven parents,
 * properties, scopes, optional and managed versions; the vanilla JSON's OS rules and natives; and
 * an unknown loader or a missing vanilla JSON. Every instance gets its own temporary folder and
 * server, both removed in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MinecraftLauncher.Stubs;
using Xunit;

namespace MinecraftLauncher.Tests;

// BuildAsync as the main window calls it, against the stand-in server over a small Maven tree.
public class ClasspathBuilderTests : IDisposable
{
    private const string Loader = "0.16.9";
    private const string Minecraft = "1.21.1";
    /// <summary>
    /// The running OS in the names the vanilla JSON's rules use, so the disallow rule in the rules
    /// test always matches the machine running it.
    /// </summary>
    private static readonly string ThisOs = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "osx" : "linux";

    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own GUID folder and no two
    /// tests share files.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "lanvorix-classpath-" + Guid.NewGuid().ToString("N"));
    private readonly string _maven;
    private readonly string _game;
    private readonly FabricMavenStub _stub;

    public ClasspathBuilderTests()
    {
        _maven = Path.Combine(_dir, "maven");
        _game = Path.Combine(_dir, "game");
        Directory.CreateDirectory(_maven);
        _stub = new FabricMavenStub(_maven);
        // The variable applies to the whole process; it is set for each test and cleared again in
        // Dispose.
        Environment.SetEnvironmentVariable("LANVORIX_MIRROR", _stub.BaseAddress);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("LANVORIX_MIRROR", null);
        _stub.Dispose();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task Build_GivesLoaderIntermediaryDependenciesAndVanillaLibraries()
    {
        // The chain loader → sponge-mixin → asm checks that dependencies are followed
        // transitively. Intermediary comes in through the profile and brigadier through the
        // vanilla JSON.
        Artifact("net.fabricmc:fabric-loader:" + Loader, Dep("net.fabricmc", "sponge-mixin", "0.15.3"));
        Artifact("net.fabricmc:sponge-mixin:0.15.3", Dep("org.ow2.asm", "asm", "9.7"));
        Artifact("org.ow2.asm:asm:9.7");
        Artifact("net.fabricmc:intermediary:" + Minecraft);
        Artifact("com.mojang:brigadier:1.3.10");

        var classpath = await Build(Vanilla("{\"name\": \"com.mojang:brigadier:1.3.10\"}"));

        // Both sides are sorted, so only the set of paths is compared, not the classpath order;
        // every path must also exist as a downloaded file.
        Assert.Equal(
            new[] { "net.fabricmc:fabric-loader:" + Loader, "net.fabricmc:sponge-mixin:0.15.3", "org.ow2.asm:asm:9.7",
                    "net.fabricmc:intermediary:" + Minecraft, "com.mojang:brigadier:1.3.10" }.Select(Jar).OrderBy(p => p),
            classpath.OrderBy(p => p));
        Assert.All(classpath, p => Assert.True(File.Exists(p)));
    }

    [Fact]
    public async Task Build_FollowsPomRules()
    {
        // Each dependency of rules tests one case. asm's version comes from a property in the same
        // pom, sponge-mixin's from the parent pom's property, and asm-tree's, declared without a
        // version, from dependencyManagement. Test scope, optional, com.example:outside and
        // asm-util, which is only managed and never declared, must be left out.
        Artifact("net.fabricmc:fabric-loader:" + Loader, Dep("net.fabricmc", "rules", "1.0"));
        Artifact("net.fabricmc:parent:1.0", extra: "<properties><mixin.version>0.15.3</mixin.version></properties>");
        Artifact("net.fabricmc:rules:1.0",
            Dep("com.google.code.gson", "gson", "2.8.0") +
            Dep("com.example", "outside", "1.0") +
            Dep("org.ow2.asm", "asm-test", "1.0", "<scope>test</scope>") +
            Dep("org.ow2.asm", "asm-optional", "1.0", "<optional>true</optional>") +
            Dep("org.ow2.asm", "asm", "${asm.version}") +
            Dep("net.fabricmc", "sponge-mixin", "${mixin.version}") +
            "<dependency><groupId>org.ow2.asm</groupId><artifactId>asm-tree</artifactId></dependency>",
            "<parent><groupId>net.fabricmc</groupId><artifactId>parent</artifactId><version>1.0</version></parent>" +
            "<properties><asm.version>9.7</asm.version></properties>" +
            "<dependencyManagement><dependencies>" + Dep("org.ow2.asm", "asm-tree", "9.6") + Dep("org.ow2.asm", "asm-util", "9.6") + "</dependencies></dependencyManagement>");
        // Every candidate is published, including versions that must not be taken, so an exclusion
        // reflects the builder's choice and not a missing file. gson is expected at 2.10.1 even
        // though only 2.8.0 is declared.
        foreach (var coord in new[] { "com.google.code.gson:gson:2.8.0", "com.google.code.gson:gson:2.10.1", "com.example:outside:1.0",
                     "org.ow2.asm:asm-test:1.0", "org.ow2.asm:asm-optional:1.0", "org.ow2.asm:asm:9.7",
                     "net.fabricmc:sponge-mixin:0.15.3", "org.ow2.asm:asm-tree:9.6", "org.ow2.asm:asm-util:9.6" })
            Artifact(coord);

        var classpath = await Build(Vanilla());

        Assert.Contains(Jar("com.google.code.gson:gson:2.10.1"), classpath);
        Assert.Contains(Jar("org.ow2.asm:asm:9.7"), classpath);
        Assert.Contains(Jar("net.fabricmc:sponge-mixin:0.15.3"), classpath);
        Assert.Contains(Jar("org.ow2.asm:asm-tree:9.6"), classpath);
        foreach (var left in new[] { "com.google.code.gson:gson:2.8.0", "com.example:outside:1.0", "org.ow2.asm:asm-test:1.0", "org.ow2.asm:asm-optional:1.0",
                     "org.ow2.asm:asm-util:9.6" })
        {
            Assert.DoesNotContain(Jar(left), classpath);
            // An excluded artifact must be neither on the classpath nor downloaded into the
            // libraries folder.
            Assert.False(File.Exists(Jar(left)), left + " was fetched");
        }
    }

    [Fact]
    public async Task Build_FollowsVanillaRulesAndTakesOnlyWindowsNatives()
    {
        Artifact("net.fabricmc:fabric-loader:" + Loader);
        foreach (var coord in new[] { "com.mojang:allowed:1.0", "com.mojang:disallowed:1.0" })
            Artifact(coord);
        // The lwjgl jars are written directly, without poms, with the classifier in the file name,
        // e.g. lwjgl-3.3.3-natives-windows.jar.
        foreach (var classifier in new[] { "natives-windows", "natives-linux" })
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(_maven, "org/lwjgl/lwjgl/3.3.3")).FullName, $"lwjgl-3.3.3-{classifier}.jar"), "jar");

        // disallowed is first allowed for every OS and then disallowed for the current one, so the
        // later rule must win. natives-linux is expected to be skipped even on Linux, because only
        // Windows natives are taken.
        var classpath = await Build(Vanilla(
            "{\"name\": \"com.mojang:allowed:1.0\", \"rules\": [{\"action\": \"allow\"}]}",
            "{\"name\": \"com.mojang:disallowed:1.0\", \"rules\": [{\"action\": \"allow\"}, {\"action\": \"disallow\", \"os\": {\"name\": \"" + ThisOs + "\"}}]}",
            "{\"name\": \"org.lwjgl:lwjgl:3.3.3:natives-windows\"}",
            "{\"name\": \"org.lwjgl:lwjgl:3.3.3:natives-linux\"}"));

        Assert.Contains(Jar("com.mojang:allowed:1.0"), classpath);
        Assert.DoesNotContain(Jar("com.mojang:disallowed:1.0"), classpath);
        // Jar() cannot form a classifier file name, so this path is written out in full.
        Assert.Contains(Path.GetFullPath(Path.Combine(_game, "libraries/org/lwjgl/lwjgl/3.3.3/lwjgl-3.3.3-natives-windows.jar")), classpath);
        Assert.False(File.Exists(Path.Combine(_game, "libraries/org/lwjgl/lwjgl/3.3.3/lwjgl-3.3.3-natives-linux.jar")));
    }

    [Fact]
    public async Task Build_ThrowsForUnknownLoader_AndGivesFabricPartWithoutVanillaJson()
    {
        // With nothing published, the server answers 404 for the profile because the loader pom is
        // missing, and the builder is expected to throw HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => Build(Vanilla()));

        Artifact("net.fabricmc:fabric-loader:" + Loader);
        Artifact("net.fabricmc:intermediary:" + Minecraft);
        // A vanilla JSON path that does not exist is accepted, and only the loader and
        // intermediary come back.
        var classpath = await Build(Path.Combine(_dir, "missing.json"));

        Assert.Equal(new[] { "net.fabricmc:fabric-loader:" + Loader, "net.fabricmc:intermediary:" + Minecraft }.Select(Jar).OrderBy(p => p),
            classpath.OrderBy(p => p));
    }

    /// <summary>
    /// Paths are normalized with GetFullPath so they compare equal to the results of Jar().
    /// </summary>
    private async Task<List<string>> Build(string vanillaJsonPath) =>
        (await new ClasspathBuilder(_game).BuildAsync(Minecraft, Loader, vanillaJsonPath)).Select(Path.GetFullPath).ToList();

    private static string Dep(string group, string artifact, string version, string extra = "") =>
        $"<dependency><groupId>{group}</groupId><artifactId>{artifact}</artifactId><version>{version}</version>{extra}</dependency>";

    // A pom and a jar of a few bytes for "group:artifact:version" in the stand-in's Maven tree.
    private void Artifact(string coord, string dependencies = "", string extra = "")
    {
        var (folder, name) = Layout(_maven, coord);
        Directory.CreateDirectory(folder);
        // extra goes before dependencies inside project; this is how the tests inject parent,
        // properties and dependencyManagement.
        File.WriteAllText(Path.Combine(folder, name + ".pom"),
            $"<project xmlns=\"http://maven.apache.org/POM/4.0.0\">{extra}<dependencies>{dependencies}</dependencies></project>");
        File.WriteAllText(Path.Combine(folder, name + ".jar"), "jar");
    }

    // Where the builder stores the jar of "group:artifact:version": {base}/libraries in Maven layout.
    private string Jar(string coord)
    {
        var (folder, name) = Layout(Path.Combine(_game, "libraries"), coord);
        return Path.GetFullPath(Path.Combine(folder, name + ".jar"));
    }

    /// <summary>
    /// Maven layout: group dots become folders, followed by artifact and version, so
    /// org.ow2.asm:asm:9.7 gives the folder org/ow2/asm/asm/9.7 and the name asm-9.7.
    /// </summary>
    private static (string Folder, string Name) Layout(string root, string coord)
    {
        var p = coord.Split(':');
        return (Path.Combine(root, p[0].Replace('.', '/'), p[1], p[2]), $"{p[1]}-{p[2]}");
    }

    /// <summary>
    /// A minimal vanilla version JSON that holds only a libraries array, written into this test's
    /// own folder.
    /// </summary>
    private string Vanilla(params string[] libraries)
    {
        var path = Path.Combine(_dir, "1.21.1.json");
        File.WriteAllText(path, "{\"libraries\": [" + string.Join(", ", libraries) + "]}");
        return path;
    }
}
