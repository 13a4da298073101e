// Stand-in for protobuf-net.Grpc.Native (ProtoBuf.Grpc.Server.ServicesExtensions.AddCodeFirst), which no package
// registry here serves. It binds a code-first service object onto a Grpc.Core server through protobuf-net.Grpc's
// ServerBinder, as the real package does; it binds unary methods, the only kind the app's service has.
using Grpc.Core;
using ProtoBuf.Grpc.Configuration;

namespace ProtoBuf.Grpc.Server
{
    public static class ServicesExtensions
    {
        /// <summary>
        /// Adds the service contracts that <paramref name="service"/> implements to the server; returns the number of
        /// methods bound.
        /// </summary>
        public static int AddCodeFirst<TService>(this global::Grpc.Core.Server.ServiceDefinitionCollection services, TService service)
            where TService : class
        {
            var builder = ServerServiceDefinition.CreateBuilder();
            int count = new Binder().Bind(builder, BinderConfiguration.Default, service);
            services.Add(builder.Build());
            return count;
        }

        private sealed class Binder : ServerBinder
        {
            protected override bool TryBind<TService, TRequest, TResponse>(ServiceBindContext bindContext,
                Method<TRequest, TResponse> method, MethodStub<TService> stub)
            {
                if (method.Type != MethodType.Unary)
                {
                    return false;
                }
                ((ServerServiceDefinition.Builder)bindContext.State).AddMethod(method, stub.CreateDelegate<UnaryServerMethod<TRequest, TResponse>>());
                return true;
            }
        }
    }
}
