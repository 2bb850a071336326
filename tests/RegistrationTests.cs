/*
 * Checks the dependency injection registration for the MySQL data layer. It registers a fake clock
 * and a stub caller and logger, then records which service types the extension method adds. It
 * resolves each of those types inside a scope with scope validation on, and checks which
 * implementation backs storyboard commands. It also covers both ways a blank connection string
 * fails: at registration, or later at resolve time when it comes from a factory.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Time.Testing;
using TELTATRO.Common.Logging;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.DataAccess.MySQL.Registration;

namespace TELTATRO.VideoProducerContext.DataAccess.MySQL.Tests;

public sealed class RegistrationTests
{
    [Fact]
    public async Task EveryRegisteredServiceResolvesInAScopeAndABlankConnectionStringThrows()
    {
        FakeTimeProvider clock = new();
        ServiceCollection services = new();
        services.AddSingleton<TimeProvider>(clock);
        services.AddSingleton<IVideoProducerCaller>(new Named("tester"));
        services.AddSingleton<IErrorLogger>(new Named("logger"));
        // Counting the existing descriptors first means only the types added by the extension
        // method are collected.
        int before = services.Count;
        services.AddVideoProducerMySQLData("Server=localhost;Database=none");
        List<Type> added = [.. services.Skip(before).Select(descriptor => descriptor.ServiceType)];

        // With validateScopes, resolving a scoped service from the root provider throws, so every
        // service is resolved from an explicit scope.
        await using ServiceProvider provider = services.BuildServiceProvider(validateScopes: true);
        await using AsyncServiceScope scope = provider.CreateAsyncScope();
        Assert.Equal(14, added.Count);
        Assert.All(added, type => Assert.NotNull(scope.ServiceProvider.GetRequiredService(type)));
        // The pre-registered fake clock must still be the TimeProvider after registration.
        Assert.Same(clock, scope.ServiceProvider.GetRequiredService<TimeProvider>());
        Assert.IsType<PictureStampingStoryboardCommands>(scope.ServiceProvider.GetRequiredService<IStoryboardCommands>());
        // The picture change source takes its name from the registered IVideoProducerCaller, here
        // "tester".
        Assert.Equal("tester", scope.ServiceProvider.GetRequiredService<IPictureChangeSource>().Name);

        // A literal blank string is refused when it is registered. The factory overload can only
        // find the empty value when a service is first resolved.
        Assert.Throws<ArgumentException>(() => new ServiceCollection().AddVideoProducerMySQLData(" "));
        ServiceCollection late = new();
        late.AddVideoProducerMySQLData(_ => "");
        await using ServiceProvider lateProvider = late.BuildServiceProvider();
        Assert.Throws<ArgumentException>(() => lateProvider.GetRequiredService<IMediaItemQueries>());
    }

    /// <summary>
    /// One stub serves as both caller and error logger. The warnings it is given are discarded.
    /// </summary>
    private sealed class Named(string name) : IVideoProducerCaller, IErrorLogger
    {
        public string Name => name;

        public void AddWarningToErrorLog(string message)
        {
        }
    }
}
