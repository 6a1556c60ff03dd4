/*
 * Gives a typed lookup that returns null for a null provider and otherwise casts the service found
 * for T.
 */
using System;

namespace Lorvinor.Recorder.Core.Utilities
{
	public static class ServiceProviderExtensions
	{
		public static T GetService<T>(this IServiceProvider serviceProvider) where T : class
        {
            if (serviceProvider == null)
                return null;
            return (T) serviceProvider.GetService(typeof (T));
        }
	}
}
