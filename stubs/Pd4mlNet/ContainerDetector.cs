// Stand-in for the PD4ML .NET library's container check (see PD4ML.cs).
namespace Pd4mlNet.Engine.Util;

public static class ContainerDetector {
    public static bool InContainer() => File.Exists("/.dockerenv") || Environment.GetEnvironmentVariable("container") != null;
}
