namespace SOLMEVIO.Switchyard.Cli;

/// <summary>The console host: hands the real console writers and services to <see cref="CliApp.Run"/>.</summary>
public static class Program
{
    public static int Main(string[] args) => CliApp.Run(args, Console.Out, Console.Error, new CliServices());
}
