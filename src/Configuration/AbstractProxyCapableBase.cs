/*
 * Subclasses supply an object through Instance(); GenerateProxy wraps it in a Castle class proxy
 * from ProxyFactory and casts it back to T.
 */
namespace Fenbeno.Connectors.RestConnector.Configuration
{
    public abstract class AbstractProxyCapableBase<T> where T : class
    {
        protected abstract T Instance();

        public T GenerateProxy()
        {
            return (T) GenerateProxyBase();
        }

        protected virtual object GenerateProxyBase()
        {
            return ProxyFactory.CreateClassProxyWithTarget(Instance());
        }
    }
}
