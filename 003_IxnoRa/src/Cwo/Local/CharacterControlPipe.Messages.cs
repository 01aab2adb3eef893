/*
 * Defines the JSON reply of the character control pipe, where Failed builds a not-Ok reply that
 * carries only an error, and the request that the pipe packs into a fixed byte frame.
 */
using System.IO.Pipes;
using System.Text.Json;

namespace Cwo.Local;

public sealed record CharacterNameResult(bool Ok, string? Name = null,
    bool Draft = false, string? Error = null, Guid? Entry = null)
{ public static CharacterNameResult Failed(string error) => new(false, Error: error); }

public readonly record struct CharacterControlRequest(CharacterCommand Operation, string? Name = null,
    int Page = 0, uint Class = 0, string? WorldType = null)
{ internal bool IsCommand => Operation is CharacterCommand.Max or CharacterCommand.Items or CharacterCommand.Class; }
