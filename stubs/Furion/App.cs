// Stand-in for the Furion web framework: App, logging, localization, unified results and hub mapping.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace Furion
{
    /// <summary>
    /// 应用全局对象
    /// </summary>
    public static class App
    {
        /// <summary>
        /// 应用的根服务，由 MapDynamicApiControllers 设置
        /// </summary>
        public static IServiceProvider RootServices { get; internal set; }

        /// <summary>
        /// 当前请求
        /// </summary>
        public static HttpContext HttpContext => RootServices?.GetService<IHttpContextAccessor>()?.HttpContext;
    }

    public static class HttpContextExtensions
    {
        /// <summary>
        /// 客户端的 IPv4 地址
        /// </summary>
        public static string GetRemoteIpAddressToIPv4(this HttpContext context)
        {
            return context.Connection.RemoteIpAddress?.MapToIPv4().ToString();
        }
    }
}

namespace Furion.Logging
{
    /// <summary>
    /// 静态日志，交给 Microsoft.Extensions.Logging
    /// </summary>
    public static class Log
    {
        private static ILogger Logger => App.RootServices?.GetService<ILoggerFactory>()?.CreateLogger("Furion.Logging.Log");

        public static void Error(string message, Exception exception = null) => Logger?.LogError(exception, message);

        public static void Information(string message) => Logger?.LogInformation(message);
    }
}

namespace Furion.Localization
{
    /// <summary>
    /// 多语言：应用 Resources/Lang*.resx 中当前界面语言（CultureInfo.CurrentUICulture）的文本
    /// </summary>
    public static class L
    {
        public static IStringLocalizer Text => App.RootServices.GetRequiredService<IStringLocalizerFactory>()
            .Create("Lang", App.RootServices.GetRequiredService<IWebHostEnvironment>().ApplicationName);
    }
}

namespace Furion.UnifyResult
{
    /// <summary>
    /// 统一返回结果
    /// </summary>
    public class RESTfulResult<T>
    {
        public bool Succeeded { get; set; }
        public T Data { get; set; }
        public object Errors { get; set; }
    }
}

namespace Furion.InstantMessaging
{
    /// <summary>
    /// 集线器的路由
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class MapHubAttribute(string pattern) : Attribute
    {
        public string Pattern { get; } = pattern;
    }

    public static class HubEndpointExtensions
    {
        /// <summary>
        /// 按 [MapHub] 映射应用中的每个集线器
        /// </summary>
        public static void MapHubs(this WebApplication app)
        {
            var mapHub = typeof(HubEndpointRouteBuilderExtensions).GetMethod(nameof(HubEndpointRouteBuilderExtensions.MapHub), [typeof(IEndpointRouteBuilder), typeof(string)])!;
            // Only hubs in the application's own assembly are mapped here, while Furion itself
            // scans all of its effective assemblies for [MapHub] hubs.
            var assembly = System.Reflection.Assembly.Load(app.Environment.ApplicationName);
            foreach (var hub in assembly.GetTypes().Where(t => typeof(Hub).IsAssignableFrom(t) && !t.IsAbstract))
            {
                if (hub.GetCustomAttributes(typeof(MapHubAttribute), false).FirstOrDefault() is MapHubAttribute attribute)
                    mapHub.MakeGenericMethod(hub).Invoke(null, [app, attribute.Pattern]);
            }
        }
    }
}
