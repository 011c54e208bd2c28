namespace IxmeTia.Tests;

// Under shared isolation the versions live in the instance's folder while the game
// runs in another; the preflight looks for each where it is.
public class InstanceLaunchTests
{
    [Fact]
    public void PreflightFindsVersionsInTheInstanceFolderAndChecksTheRunFolder()
    {
        string instanceDirectory = TestData.NewFolder();
        string runDirectory = Path.Combine(TestData.NewFolder(), "shared-game");
        string versions = Path.Combine(instanceDirectory, "versions", "1.20.1");
        Directory.CreateDirectory(versions);
        File.WriteAllText(Path.Combine(versions, "1.20.1.json"), "{}");
        File.WriteAllText(Path.Combine(versions, "1.20.1.jar"), "jar");
        var instance = new GameInstance { Id = Guid.NewGuid(), Name = "共享", Version = "1.20.1", InstalledVersion = "1.20.1", GameDirectoryOverride = instanceDirectory };

        var items = PreflightCheck.Run(instance, runDirectory, "", 4096, 4096);

        Assert.Equal(("游戏文件", PreflightLevel.Ok), (items[0].Title, items[0].Level));
        Assert.Contains(items, item => item.Title == "游戏目录" && item.Detail.StartsWith("实例目录不存在"));
        // Once the folder that holds the versions loses the client jar, the repair is asked for.
        File.Delete(Path.Combine(versions, "1.20.1.jar"));
        Assert.Equal(PreflightFix.Reinstall, PreflightCheck.Run(instance, runDirectory, "", 4096, 4096)[0].Fix);
    }

    // By default each instance runs in its own folder; a chosen folder is used in every mode.
    [Fact]
    public void GameRunsInTheInstanceFolderByDefaultAndInAChosenOneInEveryMode()
    {
        var instance = new GameInstance { Id = Guid.NewGuid(), Name = "默认", Version = "1.20.1" };
        Assert.Equal(instance.GameDirectory, new LaunchSettings().GameDirectory(instance, "release"));
        var chosen = instance with { GameDirectoryOverride = TestData.NewFolder() };
        Assert.Equal(chosen.GameDirectoryOverride, new LaunchSettings { Isolation = IsolationMode.Shared }.GameDirectory(chosen, "release"));
    }
}
