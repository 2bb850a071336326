/*
 * Registers the MySQL data layer in a dependency-injection container: one connection source
 * singleton, singleton query services, and scoped command services. Within a scope, one
 * MySQLStoryboardCommands and one MySQLMediaItemCommands instance each back several command
 * interfaces. IStoryboardCommands is wrapped in PictureStampingStoryboardCommands, which gets the
 * MySQL commands, the storyboard queries, a picture change source and the time provider.
 */
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;
using TELTATRO.VideoProducerContext.Core.Media;
using TELTATRO.VideoProducerContext.DataAccess.MySQL.Domain.MediaItems;
using TELTATRO.VideoProducerContext.DataAccess.MySQL.Domain.Storyboards;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace TELTATRO.VideoProducerContext.DataAccess.MySQL.Registration;

public static class VideoProducerMySQLRegistration
{
    public static IServiceCollection AddVideoProducerMySQLData(this IServiceCollection services, string connectionString)
    {
        // The source is built right away, so a blank connection string throws while services are
        // being registered, not on first resolution.
        MySQLConnectionSource source = new(connectionString);
        return Register(services, _ => source);
    }

    public static IServiceCollection AddVideoProducerMySQLData(this IServiceCollection services, Func<IServiceProvider, string> connectionString)
    {
        ArgumentNullException.ThrowIfNull(connectionString);

        // The delegate runs only when the singleton source is first resolved, so it can read
        // settings from the built provider.
        return Register(services, provider => new MySQLConnectionSource(connectionString(provider)));
    }

    private static IServiceCollection Register(IServiceCollection services, Func<IServiceProvider, MySQLConnectionSource> connectionSource)
    {
        // TryAddSingleton keeps any TimeProvider the host already registered, such as a test
        // clock.
        services.TryAddSingleton(TimeProvider.System);
        services.AddSingleton(connectionSource);

        services.AddSingleton<IStoryboardQueries, MySQLStoryboardQueries>();
        services.AddScoped<MySQLStoryboardCommands>();
        // TryAddScoped keeps a host-supplied change source. The default one resolves
        // IVideoProducerCaller from the same scope.
        services.TryAddScoped<IPictureChangeSource>(provider =>
            new PictureChangeSource(provider.GetRequiredService<IVideoProducerCaller>().Name, null, null));
        services.AddScoped<IStoryboardCommands>(provider => new PictureStampingStoryboardCommands(
            provider.GetRequiredService<MySQLStoryboardCommands>(),
            provider.GetRequiredService<IStoryboardQueries>(),
            provider.GetRequiredService<IPictureChangeSource>(),
            provider.GetRequiredService<TimeProvider>()));
        // Title and bin commands resolve the plain MySQL instance directly, so they skip the
        // picture-stamping wrapper.
        services.AddScoped<IStoryboardTitleCommands>(provider => provider.GetRequiredService<MySQLStoryboardCommands>());
        services.AddScoped<IStoryboardBinCommands>(provider => provider.GetRequiredService<MySQLStoryboardCommands>());

        services.AddSingleton<IMediaItemQueries, MySQLMediaItemQueries>();
        services.AddScoped<MySQLMediaItemCommands>();
        // These four interfaces share the scope's single MySQLMediaItemCommands instance.
        services.AddScoped<IMediaItemCommands>(provider => provider.GetRequiredService<MySQLMediaItemCommands>());
        services.AddScoped<IMediaItemFileStateCommands>(provider => provider.GetRequiredService<MySQLMediaItemCommands>());
        services.AddScoped<IMediaStyleStampCommands>(provider => provider.GetRequiredService<MySQLMediaItemCommands>());
        services.AddScoped<IMediaTakeCommands>(provider => provider.GetRequiredService<MySQLMediaItemCommands>());

        services.AddScoped<IMediaOverlayApply, MySQLMediaOverlayApply>();

        return services;
    }
}
