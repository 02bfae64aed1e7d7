using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MinoLor.Update;

[JsonSerializable(typeof(UpdateRequest))]
[JsonSerializable(typeof(UpdateHealth))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = true)]
internal sealed partial class RequestJsonContext : JsonSerializerContext;
