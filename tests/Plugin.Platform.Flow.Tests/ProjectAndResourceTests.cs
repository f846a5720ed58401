/*
 * Tests the project host, the storage path service and the two resource resolvers over a TestHost
 * data folder. Loading a project object or a path makes it current. That fills the flow and
 * variable resolvers, gives variables values from their defaults and raises ProjectChanged. Saving
 * writes under the data folder's Flow/Projects tree or to a given folder. The helpers at the end
 * find the resolvers by resource id and build a sample project.
 */
using BRAVANIA.Core.Resources;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Models;
using BRAVANIA.Resources.Abstractions;
using BRAVANIA.Resources.Models;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Plugin.Platform.Flow.Tests;

public sealed class ProjectAndResourceTests
{
    [Fact]
    public async Task OpensAndSavesProjects()
    {
        using var host = new TestHost();
        var projects = host.Get<IFlowProjectHost>();
        var project = new FlowProject { Name = "Demo" };
        project.DeviceFlows.Add(new FlowDef { Name = "Main", Category = FlowCategory.SoftwareStartup });

        // Loading an object needs no file and makes that same instance current.
        Assert.True(await projects.LoadProjectAsync(project));
        Assert.Same(project, projects.CurrentProject);
        // With no folder given, the save goes to Flow/Projects/<name>/project.json under the data
        // root.
        Assert.True(await projects.SaveProjectAsync());
        var file = Path.Combine(host.DataRoot, "Flow", "Projects", "Demo", "project.json");
        Assert.True(File.Exists(file));
        var folder = Path.Combine(host.DataRoot, "elsewhere");
        Assert.True(await projects.SaveProjectAsync(folder));

        // Loading a folder sets Path to that folder and keeps Id and category; loading the
        // project.json file itself sets Path to the file.
        Assert.True(await projects.LoadProjectAsync(folder));
        var loaded = projects.CurrentProject!;
        Assert.Equal((project.Id, folder, FlowCategory.SoftwareStartup), (loaded.Id, loaded.Path, loaded.DeviceFlows.Single().Category));
        Assert.True(await projects.LoadProjectAsync(file));
        Assert.Equal(file, projects.CurrentProject!.Path);

        var current = projects.CurrentProject;
        // LoadFlowAsync returns the stored project without making it current.
        Assert.Equal("Main", (await projects.LoadFlowAsync(file))!.DeviceFlows.Single().Name);
        Assert.Same(current, projects.CurrentProject);
    }

    [Fact]
    public void StoragePathsLieUnderTheDataFolder()
    {
        using var host = new TestHost();
        var paths = host.Get<IFlowStoragePathService>();
        var root = Path.Combine(host.DataRoot, "Flow");
        string P(params string[] parts) => Path.Combine([root, "Projects", "P", .. parts]);

        Assert.Equal(root, paths.ResolveRootPath());
        Assert.Equal(Path.GetDirectoryName(P()), paths.ProjectsDir());
        // Surrounding spaces are trimmed, so " P " gives the folder P; a blank name falls back to
        // NewProject.
        Assert.Equal(P(), paths.ProjectDir(" P "));
        Assert.Equal(P("project.json"), paths.ProjectIndexJson("P"));
        Assert.Equal(P("flows"), paths.FlowsDir("P"));
        Assert.Equal(P("flows", "F.flow.json"), paths.FlowJson("P", "F"));
        Assert.Equal(P("variables", "global.vars.json"), paths.GlobalVariablesJson("P"));
        Assert.Equal(Path.Combine(root, "Projects", "NewProject"), paths.ProjectDir("  "));
    }

    [Fact]
    public async Task FlowsAndVariablesAreResources()
    {
        using var host = new TestHost();
        var (flows, variables) = Resolvers(host);
        var changes = 0;
        ((ISystemResourceProvider)flows).SubscribeResourcesChanged(() => changes++);

        await host.Get<IFlowProjectHost>().LoadProjectAsync(SampleProject());

        // One load raises exactly one change notification.
        Assert.Equal(1, changes);
        // Device flows are labelled "Device." plus the name, and station flows are labelled with
        // the station name, as in "S1.Pick".
        Assert.Equal([new("Main", "Device.Main", "Flow"), new("Pick", "S1.Pick", "Flow")], flows.Rows());
        // A variable's description is shown in full-width brackets after its name; the rows list
        // the global variable, then the station's, then the device flow's local one, in that
        // order.
        Assert.Equal(["Speed（mm/s）", "Count", "Retry"], variables.Rows().Select(row => row.DisplayName));
        // Lookup by name ignores case: "PICK" finds Pick and "retry" finds Retry.
        Assert.True(flows.TryResolve("PICK", out var pick));
        Assert.Equal("Pick", pick!.Name);
        Assert.Equal("Retry", variables.Resolve("retry").Name);
    }

    [Fact]
    public async Task ResourceTreeShowsProjectVariablesFlowsAndStations()
    {
        using var host = new TestHost();
        var project = SampleProject();
        await host.Get<IFlowProjectHost>().LoadProjectAsync(project);
        var provider = (ISystemResourceProvider)Resolvers(host).Flows;

        // The provider's single root holds one node for the loaded project, with the project id in
        // "D" format stored as metadata.
        var node = (await provider.GetResourcesAsync()).Single().Children.Single();
        Assert.Equal(("Demo", project.Id.ToString("D")), (node.BrowseName, Meta(node, "ProjectId")));
        Assert.Equal(["GlobalVariables", "DeviceFlows", "Stations"], node.Children.Select(n => n.BrowseName));
        var speed = node.Children[0].Children.Single().Variables.Single();
        Assert.Equal(($"flow://{project.Id:D}/global/Speed", "System.Double"), (speed.VariablePath, speed.DataType));
        var main = node.Children[1].Children.Single();
        // A flow is a Method node whose metadata gives its scope and node count; Main has one
        // node, and its local variable Retry sits two levels below it.
        Assert.Equal((ResourceNodeKind.Method, "Device", "1"), (main.Kind, Meta(main, "Scope"), Meta(main, "NodeCount")));
        Assert.Equal("Retry", main.Children.Single().Children.Single().BrowseName);
        var station = node.Children[2].Children.Single();
        // A station lists its flows before its variable groups.
        Assert.Equal(["Pick", "Counters"], station.Children.Select(n => n.BrowseName));
    }

    [Fact]
    public async Task MissingPathGivesFalseWithAWarning()
    {
        using var host = new TestHost();
        var projects = host.Get<IFlowProjectHost>();
        var missing = Path.Combine(host.DataRoot, "nothing");

        // A missing path is not an error: the load returns false and logs a warning with the path,
        // and LoadFlowAsync returns null.
        Assert.False(await projects.LoadProjectAsync(missing));
        Assert.True(host.Log.Has("WARN", missing));
        Assert.Null(await projects.LoadFlowAsync(missing));
    }

    [Fact]
    public async Task SaveFailuresAreReportedUntilASaveSucceeds()
    {
        using var host = new TestHost();
        var projects = host.Get<IFlowProjectHost>();
        // Saving with no current project fails and sets LastSaveError.
        Assert.False(await projects.SaveProjectAsync());
        Assert.NotNull(projects.LastSaveError);

        await projects.LoadProjectAsync(new FlowProject { Name = "Demo" });
        var file = Path.Combine(host.DataRoot, "file.txt");
        File.WriteAllText(file, "x");
        // The target here is an existing file rather than a folder, and this save fails too.
        Assert.False(await projects.SaveProjectAsync(file));
        Assert.NotNull(projects.LastSaveError);
        Assert.True(await projects.SaveProjectAsync());
        // A later successful save clears the error.
        Assert.Null(projects.LastSaveError);
    }

    [Fact]
    public async Task ProjectChangedFiresOnAttachAndOnSavingTheCurrentProjectOnly()
    {
        using var host = new TestHost();
        var projects = host.Get<IFlowProjectHost>();
        var seen = new List<FlowProject?>();
        projects.ProjectChanged += seen.Add;
        var current = new FlowProject { Name = "A" };

        await projects.LoadProjectAsync(current);
        // Saving a project other than the current one raises no event, so only the load and the
        // save of the current project are seen.
        Assert.True(await projects.SaveProjectAsync(new FlowProject { Name = "B" }));
        Assert.True(await projects.SaveProjectAsync(current));

        Assert.Equal([current, current], seen);
    }

    [Fact]
    public async Task AttachSetsVariableValuesFromDefaults()
    {
        using var host = new TestHost();
        var count = new FlowVariable { DataType = "System.Int32", DefaultValue = "5" };
        var empty = new FlowVariable { DataType = "System.Int32" };
        var blank = new FlowVariable { DataType = "System.Int32", DefaultValue = "" };
        var unknown = new FlowVariable { DataType = "No.Such.Type", DefaultValue = "x" };

        await host.Get<IFlowProjectHost>().LoadProjectAsync(
            new FlowProject { GlobalVariables = { new FlowVariableGroup { Variables = { count, empty, blank, unknown } } } });

        // The default "5" becomes the int 5, a missing or empty default leaves Value null, and for
        // an unknown DataType the text is kept as the value.
        Assert.Equal(5, count.Value);
        Assert.Null(empty.Value);
        Assert.Null(blank.Value);
        Assert.Equal("x", unknown.Value);
    }

    [Fact]
    public async Task ResolversLeaveOutEmptyIdsDuplicateFlowNamesAndUnknownNames()
    {
        using var host = new TestHost();
        await host.Get<IFlowProjectHost>().LoadProjectAsync(new FlowProject
        {
            DeviceFlows = { new() { Name = "Main" }, new() { Name = "MAIN" }, new() { Name = "Hidden", Id = Guid.Empty } },
            GlobalVariables = { new() { Variables = { new() { Name = "Shown" }, new() { Name = "Hidden", Id = Guid.Empty } } } },
        });
        var (flows, variables) = Resolvers(host);

        // Of "Main" and "MAIN" only the first is kept, and entries with an empty Id are left out
        // of both resolvers.
        Assert.Equal(["Main"], flows.Rows().Select(row => row.Path));
        Assert.Equal(["Shown"], variables.Rows().Select(row => row.Path));
        // Unknown names give false from TryResolve and an InvalidOperationException from Resolve.
        Assert.False(flows.TryResolve("Nope", out _) || variables.TryResolve("Nope", out _));
        Assert.Throws<InvalidOperationException>(() => flows.Resolve("Nope"));
        Assert.Throws<InvalidOperationException>(() => variables.Resolve("Nope"));
    }

    private static (IResourceResolver<FlowDef> Flows, IResourceResolver<FlowVariable> Variables) Resolvers(TestHost host)
    {
        // Single throws unless exactly one resolver has each id, and the casts need each one to
        // also implement the typed interface.
        var all = host.Services.GetServices<IResourceResolver>().ToList();
        return ((IResourceResolver<FlowDef>)all.Single(r => r.ResourceId == "Flow"),
            (IResourceResolver<FlowVariable>)all.Single(r => r.ResourceId == "FlowVariable"));
    }

    /// <summary>
    /// Metadata is stored as a variable whose Description holds the value; Single throws if the
    /// name is absent or repeated.
    /// </summary>
    private static string? Meta(SystemResourceNode node, string name)
        => node.Variables.Single(variable => variable.Name == name).Description;

    /// <summary>
    /// One of each kind: a described global double, a device flow with one node and a local
    /// variable, and a station with a flow and a variable group.
    /// </summary>
    private static FlowProject SampleProject() => new()
    {
        Name = "Demo",
        GlobalVariables = { new() { Variables = { new() { Name = "Speed", DataType = "System.Double", Description = "mm/s" } } } },
        DeviceFlows = { new() { Name = "Main", Nodes = { new() }, LocalVariables = { ["Retry"] = new() { Name = "Retry" } } } },
        Stations =
        {
            new() { Name = "S1", Flows = { new() { Name = "Pick" } }, LocalVariables = { new() { Name = "Counters", Variables = { new() { Name = "Count" } } } } },
        },
    };
}
