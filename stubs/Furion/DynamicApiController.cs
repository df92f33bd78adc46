// Stand-in for the Furion web framework: dynamic API controllers and friendly exceptions.
using System.Reflection;
using System.Text.RegularExpressions;
using Furion.FriendlyException;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Furion.DynamicApiController
{
    /// <summary>
    /// 实现此接口的公开类即为控制器，路由为 api/{controller}/{action}
    /// </summary>
    public interface IDynamicApiController
    {
    }

    public static class DynamicApiControllerExtensions
    {
        /// <summary>
        /// 注册动态 API 控制器与友好异常过滤器
        /// </summary>
        public static IServiceCollection AddDynamicApiControllers(this IServiceCollection services)
        {
            services.AddHttpContextAccessor();
            services.AddControllers(options =>
                {
                    options.Conventions.Add(new DynamicApiConvention());
                    options.Filters.Add<FriendlyExceptionFilter>();
                })
                .ConfigureApplicationPartManager(manager => manager.FeatureProviders.Add(new DynamicApiFeatureProvider()));
            return services;
        }

        /// <summary>
        /// 映射控制器，并让 App 与 L 取得应用的服务
        /// </summary>
        public static WebApplication MapDynamicApiControllers(this WebApplication app)
        {
            App.RootServices = app.Services;
            app.MapControllers();
            return app;
        }
    }

    internal class DynamicApiFeatureProvider : ControllerFeatureProvider
    {
        protected override bool IsController(TypeInfo typeInfo) =>
            typeInfo.IsPublic && typeInfo.IsClass && !typeInfo.IsAbstract && typeof(IDynamicApiController).IsAssignableFrom(typeInfo);
    }

    /// <summary>
    /// 路由：控制器名去掉 AppService/Service，方法名去掉 Async 与开头的 Get，转为小写中划线；
    /// 无 [HttpGet]/[HttpPost] 时 Get 开头为 GET，其余为 POST；无特性的复杂参数从 JSON 正文绑定
    /// </summary>
    internal class DynamicApiConvention : IApplicationModelConvention
    {
        public void Apply(ApplicationModel application)
        {
            foreach (var controller in application.Controllers.Where(c => typeof(IDynamicApiController).IsAssignableFrom(c.ControllerType)))
            {
                // Only the AppService and Service suffixes are removed here; Furion also strips
                // other controller suffixes such as Controller or AppServices.
                var controllerName = Kebab(Regex.Replace(controller.ControllerType.Name, "(AppService|Service)$", ""));
                foreach (var action in controller.Actions)
                {
                    var methodName = action.ActionMethod.Name;
                    // Only a trailing Async and a leading Get are removed here, while Furion also
                    // strips other verb prefixes such as Post, Add, Update or Delete.
                    var actionName = Kebab(Regex.Replace(Regex.Replace(methodName, "Async$", ""), "^Get", ""));
                    foreach (var selector in action.Selectors)
                    {
                        selector.AttributeRouteModel = new AttributeRouteModel(new RouteAttribute($"api/{controllerName}/{actionName}"));
                        if (!selector.EndpointMetadata.OfType<IHttpMethodMetadata>().Any())
                        {
                            // Only a leading Get gives GET here and every other method becomes
                            // POST, unlike Furion, which also maps prefixes such as Update to PUT
                            // and Delete to DELETE.
                            var verb = methodName.StartsWith("Get") ? "GET" : "POST";
                            selector.ActionConstraints.Add(new Microsoft.AspNetCore.Mvc.ActionConstraints.HttpMethodActionConstraint([verb]));
                            selector.EndpointMetadata.Add(new HttpMethodMetadata([verb]));
                        }
                    }
                    foreach (var parameter in action.Parameters.Where(p => p.BindingInfo?.BindingSource == null))
                    {
                        var simple = TypeDescriptorIsSimple(parameter.ParameterType);
                        parameter.BindingInfo = new BindingInfo { BindingSource = simple ? BindingSource.Query : BindingSource.Body };
                    }
                }
            }
        }

        private static bool TypeDescriptorIsSimple(Type type) =>
            System.ComponentModel.TypeDescriptor.GetConverter(Nullable.GetUnderlyingType(type) ?? type).CanConvertFrom(typeof(string));

        private static string Kebab(string name) => Regex.Replace(name, "(?<=[a-z0-9])([A-Z])", "-$1").ToLowerInvariant();
    }
}

namespace Furion.FriendlyException
{
    /// <summary>
    /// 错误码枚举
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum)]
    public class ErrorCodeTypeAttribute : Attribute
    {
    }

    /// <summary>
    /// 错误码的消息，即多语言的键
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class ErrorCodeItemMetadataAttribute(string message) : Attribute
    {
        public string Message { get; } = message;
    }

    /// <summary>
    /// 友好异常
    /// </summary>
    public class AppFriendlyException(string message, int statusCode) : Exception(message)
    {
        public int StatusCode { get; } = statusCode;
        public object ErrorData { get; private set; }

        public AppFriendlyException WithData(object data)
        {
            ErrorData = data;
            return this;
        }
    }

    public static class Oops
    {
        /// <summary>
        /// 服务端错误（500）
        /// </summary>
        public static AppFriendlyException Oh(Enum errorCode, params object[] args) => Create(errorCode, 500, args);

        /// <summary>
        /// 请求错误（400）
        /// </summary>
        public static AppFriendlyException Bah(Enum errorCode, params object[] args) => Create(errorCode, 400, args);

        private static AppFriendlyException Create(Enum errorCode, int statusCode, object[] args)
        {
            var metadata = errorCode.GetType().GetField(errorCode.ToString())?.GetCustomAttribute<ErrorCodeItemMetadataAttribute>();
            var key = metadata?.Message ?? errorCode.ToString();
            return new AppFriendlyException(Localization.L.Text[key, args], statusCode);
        }
    }

    /// <summary>
    /// 友好异常以其状态码与消息作答
    /// </summary>
    internal class FriendlyExceptionFilter : IExceptionFilter
    {
        public void OnException(ExceptionContext context)
        {
            if (context.Exception is AppFriendlyException exception)
            {
                context.Result = new ContentResult { StatusCode = exception.StatusCode, Content = exception.Message };
                context.ExceptionHandled = true;
            }
        }
    }
}
