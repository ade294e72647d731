/*
 * Exposes one random GUID, formatted without hyphens, shared process-wide.
 */
using EvreTix.Core.Common.Types;
using System;

namespace EvreTix.Core.Common.Mvc
{
    public class ServiceId : IServiceId
    {
        private static readonly string UniqueId = $"{Guid.NewGuid():N}";
        public string Id => UniqueId;
    }
}
