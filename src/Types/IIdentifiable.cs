/*
 * Declares an entity identified by a read-only Guid Id.
 */
namespace EvreTix.Core.Common.Types;

public interface IIdentifiable
{
    Guid Id { get; }
}
