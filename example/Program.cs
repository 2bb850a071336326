// The caller's part: register the data layer with this program's caller and error logger, save a
// storyboard with two keyframes and one media item in its bin, and print what MariaDB gives back.
using Microsoft.Extensions.DependencyInjection;
using TELTATRO.Common.Logging;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;
using TELTATRO.VideoProducerContext.DataAccess.MySQL;
using TELTATRO.VideoProducerContext.DataAccess.MySQL.Registration;

// The program needs exactly one argument, the connection string; otherwise it prints the usage to
// standard error and exits with code 2.
if (args.Length != 1)
{
    Console.Error.WriteLine("Usage: dotnet run --project example -- \"<MySQL connection string>\"");
    return 2;
}

ServiceCollection services = new();
// In the tests, CreatedBy holds the registered caller's Name, so this caller's "example" is what
// the last print is expected to show.
services.AddSingleton<IVideoProducerCaller>(new ExampleCaller());
services.AddSingleton<IErrorLogger, ConsoleErrorLogger>();
services.AddVideoProducerMySQLData(args[0]);

// The provider and the scope are both disposed when the program ends. Services are taken from the
// scope, as the tests' Caller does.
await using ServiceProvider provider = services.BuildServiceProvider();
await using AsyncServiceScope scope = provider.CreateAsyncScope();

IStoryboardCommands storyboards = scope.ServiceProvider.GetRequiredService<IStoryboardCommands>();
// No id, Number, BinFolder or Sequence is set here; the print below reads all of them from the
// stored copy.
Storyboard saved = await storyboards.Save(new Storyboard
{
    Title = "Example storyboard",
    Keyframes = [new Keyframe { Label = "Opening", Prompt = "A sunrise over the sea" }, new Keyframe { Prompt = "A boat leaves the harbour" }]
});

// The storyboard is read again by id so that the output shows stored values; the ! assumes the row
// just saved is found.
Storyboard read = (await scope.ServiceProvider.GetRequiredService<IStoryboardQueries>().ByID(saved._id))!;
Console.WriteLine($"Storyboard {read.Number} ({read.FriendlyID}) \"{read.Title}\" in bin {read.BinFolder}, version {read.Version}");
foreach (Keyframe keyframe in read.Keyframes)
{
    Console.WriteLine($"  keyframe {keyframe.Sequence} ({keyframe.FriendlyID}), version {keyframe.Version}: {keyframe.Prompt}");
}

// The item's path is placed inside the storyboard's bin, so the UnderFolder query on that bin
// lists it.
await scope.ServiceProvider.GetRequiredService<IMediaItemCommands>().Save(new MediaItem
{
    RelativePath = read.BinFolder + "/sunrise.png",
    Kind = FileKind.Image,
    OwnerKind = "storyboard",
    OwnerID = read._id
});
foreach (MediaItem item in await scope.ServiceProvider.GetRequiredService<IMediaItemQueries>().UnderFolder(read.BinFolder))
{
    Console.WriteLine($"Media item {item.Number}: {item.RelativePath} ({item.Kind}), saved by {item.CreatedBy}");
}

return 0;

internal sealed class ExampleCaller : IVideoProducerCaller
{
    public string Name => "example";
}

internal sealed class ConsoleErrorLogger : IErrorLogger
{
    /// <summary>
    /// Warnings get a prefix and go to standard error, apart from the regular output.
    /// </summary>
    public void AddWarningToErrorLog(string message) => Console.Error.WriteLine("warning: " + message);
}
