using System.Windows;

namespace MinecraftLauncher;

public partial class App : Application
{
}
