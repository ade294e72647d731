/*
 * Contracts for asynchronous initialization steps, plus one that accepts further initializers
 * through AddInitializer.
 */
namespace EvreTix.Core.Common
{
    public interface IInitializer
    {
        Task InitializeAsync();
    }

    public interface IStartupInitializer : IInitializer
    {
        void AddInitializer(IInitializer initializer);
    }
}
