/*
 * Base class for identified entities. The constructor stamps CreatedDate and then UpdatedDate from
 * separate UTC clock reads, and subclasses refresh UpdatedDate through SetUpdatedDate.
 */
using System;

namespace EvreTix.Core.Common.Types;

public abstract class BaseEntity : IIdentifiable
{
    public Guid Id { get; protected set; }
    public DateTime CreatedDate { get; protected set; }
    public DateTime UpdatedDate { get; protected set; }

    public BaseEntity(Guid id)
    {
        Id = id;
        CreatedDate = DateTime.UtcNow;

        SetUpdatedDate();
    }

    protected virtual void SetUpdatedDate()
    {
        UpdatedDate = DateTime.UtcNow;
    }
}
