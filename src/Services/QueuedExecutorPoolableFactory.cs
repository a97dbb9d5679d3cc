/*
 * Lends a fixed array of instances to a Spring object pool. MakeObject hands out each instance at
 * most once and records it in returned, and Activate/Passivate keep activated in step with
 * borrowing.
 */
using System.Linq;
using Spring.Pool;
using System.Collections.Generic;
namespace Draridex.AlsaliaDownloader.Services
{
	public class QueuedExecutorPoolableFactory<T> : IPoolableObjectFactory where T : class
	{
		private T[] instances;
		private IEnumerable<T> returned;
		private IEnumerable<T> activated;
		public QueuedExecutorPoolableFactory (T[] instances)
		{
			this.instances = instances;
            this.returned = Enumerable.Empty<T>();
            this.activated = Enumerable.Empty<T>();
		}

		#region IPoolableObjectFactory implementation

		void IPoolableObjectFactory.ActivateObject (object obj)
		{
            // Union skips duplicates, and ToArray stores a plain array so the query chain does not
            // grow with each call.
            this.activated = this.activated.Union(new[] { obj as T }).ToArray();
		}
		void IPoolableObjectFactory.DestroyObject (object obj)
		{
            return;
		}
		object IPoolableObjectFactory.MakeObject()
		{
            // Example: with instances {a, b}, successive calls give a, then b, then null.
            var instance = this.instances.Except(this.returned).FirstOrDefault();
            if (instance == null) return null;
            this.returned = this.returned.Union(new[] { instance }).ToArray();
            return instance;
		}
		void IPoolableObjectFactory.PassivateObject (object obj)
		{
            this.activated = this.activated.Except(new[] { obj as T }).ToArray();
		}
		bool IPoolableObjectFactory.ValidateObject(object obj)
		{
            // Rejects the null that MakeObject gives once every instance has been handed out.
            return obj != null;
		}
		#endregion
	}
}
