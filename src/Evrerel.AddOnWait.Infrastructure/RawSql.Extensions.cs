/*
 * Registers IRawSql as a transient service whose implementation is RawSql closed over the given
 * context type, so each resolution builds a new instance.
 */
using Microsoft.EntityFrameworkCore;
using Evrerel.Core;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class ServiceExtensions
    {
        public static IServiceCollection AddRawSqlService<TContext>(this IServiceCollection services)
        {
            services.AddTransient(typeof(IRawSql), typeof(RawSql<>).MakeGenericType(typeof(TContext)));
            return services;
        }
    }
}
