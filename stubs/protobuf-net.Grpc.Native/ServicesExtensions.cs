// Stand-in for protobuf-net.Grpc.Native (ProtoBuf.Grpc.Server.ServicesExtensions.AddCodeFirst), which no package
// registry here serves. It binds a code-first service object onto a Grpc.Core server through protobuf-net.Grpc's
// ServerBinder, as the real package does.
using System.IO;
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
        public static int AddCodeFirst<TService>(this global::Grpc.Core.Server.ServiceDefinitionCollection services, TService service,
            BinderConfiguration binderConfiguration = null, TextWriter log = null)
            where TService : class
        {
            var builder = ServerServiceDefinition.CreateBuilder();
            int count = new Binder(log).Bind(builder, binderConfiguration ?? BinderConfiguration.Default, service);
            services.Add(builder.Build());
            return count;
        }

        private sealed class Binder : ServerBinder
        {
            private readonly TextWriter m_Log;

            public Binder(TextWriter log)
            {
                m_Log = log;
            }

            protected override bool TryBind<TService, TRequest, TResponse>(ServiceBindContext bindContext,
                Method<TRequest, TResponse> method, MethodStub<TService> stub)
            {
                var builder = (ServerServiceDefinition.Builder)bindContext.State;
                switch (method.Type)
                {
                    case MethodType.Unary:
                        builder.AddMethod(method, stub.CreateDelegate<UnaryServerMethod<TRequest, TResponse>>());
                        break;
                    case MethodType.ClientStreaming:
                        builder.AddMethod(method, stub.CreateDelegate<ClientStreamingServerMethod<TRequest, TResponse>>());
                        break;
                    case MethodType.ServerStreaming:
                        builder.AddMethod(method, stub.CreateDelegate<ServerStreamingServerMethod<TRequest, TResponse>>());
                        break;
                    case MethodType.DuplexStreaming:
                        builder.AddMethod(method, stub.CreateDelegate<DuplexStreamingServerMethod<TRequest, TResponse>>());
                        break;
                    default:
                        return false;
                }
                return true;
            }

            protected override void OnWarn(string message, object[] args = null) => m_Log?.WriteLine(message, args ?? new object[0]);

            protected override void OnError(string message, object[] args = null) => m_Log?.WriteLine(message, args ?? new object[0]);
        }
    }
}
