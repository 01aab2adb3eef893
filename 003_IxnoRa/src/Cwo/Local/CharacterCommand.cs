/*
 * Names the character commands available, as plain enum values numbered from zero in order.
 */
using System.Text.Json.Serialization;

namespace Cwo.Local
{
    public enum CharacterCommand
    {
        /// <summary>
        /// Values are implicit, so reordering members changes their numeric values.
        /// </summary>
        Status,
        Rename,
        Max,
        Items,
        Class,
        SelectWorld,
    }
}
