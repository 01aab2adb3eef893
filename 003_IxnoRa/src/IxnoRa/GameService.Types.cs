using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Endpoints;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using IOPath = System.IO.Path;

namespace IxnoRa
{
    public sealed partial class GameService
    {
        public sealed partial record RealmInfo(string Id, string Name, string Region, string Host, int Port);
        public sealed record TpChain(string Module, long Rva, int[] Offsets);
        public sealed record TpWriter(string Module, long Rva, int Offset, string Register, string Insn, int Hits);
        sealed class TpAnchorDto
        {
            public int pid { get; set; }
            public DateTime @when { get; set; }
            public uint[] seed { get; set; } = Array.Empty<uint>();
            public long[] x { get; set; } = Array.Empty<long>();
            public long[] y { get; set; } = Array.Empty<long>();
            public long[] z { get; set; } = Array.Empty<long>();
            public long[] dbl { get; set; } = Array.Empty<long>();
            public long[] s8 { get; set; } = Array.Empty<long>();
        }
        sealed class WarpsDoc
        {
            [JsonPropertyName("public")] public Dictionary<string, double[]> Public { get; set; } = new(StringComparer.OrdinalIgnoreCase);
            [JsonPropertyName("user")] public Dictionary<string, double[]> User { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        }
        public sealed partial record EntityMark(int Slot, string Kind, uint Id0, uint Id1, uint Id2, uint Id3, double X, double Y, double Z, bool Controlled);
    }
}
