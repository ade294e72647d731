/*
 * Collects initializers in a set, so an equal one added twice is kept once; InitializeAsync starts
 * every initializer together and finishes when all have completed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace EvreTix.Core.Common;

public class StartupInitializer : IStartupInitializer
{
    private readonly ISet<IInitializer> _initializers = new HashSet<IInitializer>();

    public void AddInitializer(IInitializer initializer) => _initializers.Add(initializer);

    public async Task InitializeAsync()
    {
        await Task.WhenAll(_initializers.Select(i => i.InitializeAsync()));
    }
}
