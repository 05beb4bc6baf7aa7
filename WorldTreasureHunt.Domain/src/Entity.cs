/*
 * Gives each derived entity a numeric Id and a fresh public GUID.
 */
using System;

namespace WorldTreasureHunt.Domain;

public abstract class Entity
{
    public long Id { get; set; }
    /// <summary>
    /// Version 7 GUIDs start with a timestamp, so new ones sort roughly by creation time.
    /// </summary>
    public Guid PublicId { get; set; } = Guid.CreateVersion7();
}
