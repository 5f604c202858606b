using Chronicle.Services;
using DraleTecModel;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BeldaRex.Tests;

/// <summary>
/// A PostgreSQL database of its own for one test class, made from the context's model and dropped
/// afterwards. The server comes from BELDAREX_TEST_DB, which scripts/test.sh sets.
/// </summary>
public sealed class DatabaseFixture : IDisposable
{
    private static int _lastClinicId;

    static DatabaseFixture()
    {
        // SQL Server keeps no kind on a DateTime; this makes PostgreSQL do the same.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
    }

    public DatabaseFixture()
    {
        var server = Environment.GetEnvironmentVariable("BELDAREX_TEST_DB")
            ?? throw new InvalidOperationException("BELDAREX_TEST_DB is not set: run the tests through scripts/test.sh.");
        ConnectionString = $"{server};Database=beldarex_{Guid.NewGuid():N}";
        using var db = CreateContext();
        db.Database.EnsureCreated();
    }

    public string ConnectionString { get; }

    public DraleTecContext CreateContext() =>
        new(new DbContextOptionsBuilder<DraleTecContext>().UseNpgsql(ConnectionString).Options);

    /// <summary>A clinic id no other test has used, so tests sharing the database don't see each other's rows.</summary>
    public static int NewClinicId() => Interlocked.Increment(ref _lastClinicId);

    public void Dispose()
    {
        using var db = CreateContext();
        db.Database.EnsureDeleted();
    }
}

/// <summary>The services a caller hands to every helper, with the stand-in Chronicle loggers.</summary>
public sealed class Services
{
    public Services(HttpContext? httpContext = null)
    {
        HttpContextAccessor = new HttpContextAccessor { HttpContext = httpContext };
        ErrorLogger = new ErrorLoggingService(new ListLogger<ErrorLoggingService>(Log));
        ExternalLogger = new ExternalApiLoggingService(new HttpClientFactory(), new ListLogger<ExternalApiLoggingService>(Log));
    }

    public List<string> Log { get; } = new();
    public IHttpContextAccessor HttpContextAccessor { get; }
    public IErrorLoggingService ErrorLogger { get; }
    public IExternalApiLoggingService ExternalLogger { get; }

    private sealed class HttpClientFactory : IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => new();
    }

    private sealed class ListLogger<T>(List<string> log) : ILogger<T>
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            lock (log) log.Add($"{logLevel}: {formatter(state, exception)} {exception?.Message}");
        }
    }
}
