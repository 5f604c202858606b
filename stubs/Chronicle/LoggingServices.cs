// Stand-in for Chronicle.Services, the logging package the helpers are written against, which no
// registry serves. It holds only the members the helpers call: errors are logged with the request
// they came from, and outside API calls are sent, logged and handed back.
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Chronicle.Services;

public interface IErrorLoggingService
{
    Task LogErrorAsync(Exception exception, HttpContext httpContext, object? model = null);
}

public interface IExternalApiLoggingService
{
    Task<HttpResponseMessage> LogAsync(HttpRequestMessage request, string logType);
}

public class ErrorLoggingService(ILogger<ErrorLoggingService> logger) : IErrorLoggingService
{
    public Task LogErrorAsync(Exception exception, HttpContext httpContext, object? model = null)
    {
        logger.LogError(exception, "{Method} {Path} failed; model: {@Model}",
            httpContext.Request.Method, httpContext.Request.Path, model);
        return Task.CompletedTask;
    }
}

public class ExternalApiLoggingService(IHttpClientFactory httpClientFactory, ILogger<ExternalApiLoggingService> logger)
    : IExternalApiLoggingService
{
    public async Task<HttpResponseMessage> LogAsync(HttpRequestMessage request, string logType)
    {
        var requestBody = request.Content == null ? null : await request.Content.ReadAsStringAsync();
        logger.LogInformation("{LogType} request {Method} {Uri}: {Body}", logType, request.Method, request.RequestUri, requestBody);

        var response = await httpClientFactory.CreateClient(logType).SendAsync(request);
        // The body is buffered, so the caller can still read it after it is logged here.
        await response.Content.LoadIntoBufferAsync();
        logger.LogInformation("{LogType} response {Status}: {Body}", logType, (int)response.StatusCode,
            await response.Content.ReadAsStringAsync());
        return response;
    }
}
