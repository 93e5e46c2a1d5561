/*
 * Reads typed fields from parsed JSON, such as the answers GatewayClient.Call returns. Each
 * accessor first checks that the element is an object and that the field has the expected kind,
 * and otherwise falls back to a default.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace DorroBex;

/// <summary>
/// Reads fields off the gateway's JSON answers. Every accessor checks the type first and never
/// throws; a missing or mistyped field gives the default.
/// </summary>
public static class Json
{
    public static string Str(JsonElement j, string name, string def = "")
    {
        if (j.ValueKind == JsonValueKind.Object && j.TryGetProperty(name, out JsonElement v))
        {
            // Numbers and booleans come back as their raw JSON text, e.g. 42 gives "42" and true
            // gives "true"; null, objects and arrays give def.
            if (v.ValueKind == JsonValueKind.String) return v.GetString();
            if (v.ValueKind == JsonValueKind.Number || v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False)
                return v.GetRawText();
        }
        return def;
    }

    public static bool Bool(JsonElement j, string name)
    {
        if (j.ValueKind != JsonValueKind.Object || !j.TryGetProperty(name, out JsonElement v)) return false;
        if (v.ValueKind == JsonValueKind.True) return true;
        // Any nonzero number counts as true, so 1 or 0.5 give true and 0 gives false; a string
        // such as "true" gives false.
        return v.ValueKind == JsonValueKind.Number && v.GetDouble() != 0;
    }

    public static int ReadInt(JsonElement j, string name, int def)
    {
        if (j.ValueKind == JsonValueKind.Object && j.TryGetProperty(name, out JsonElement v))
        {
            // A number that is not a whole int32, e.g. 3.5 or 3000000000, fails here and skips the
            // string branch, so def is returned.
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n)) return n;
            if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out n)) return n;
        }
        return def;
    }

    public static JsonElement Obj(JsonElement j, string name)
    {
        if (j.ValueKind == JsonValueKind.Object && j.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Object)
            return v;
        return default(JsonElement);   // ValueKind Undefined: callers test with ValueKind != Undefined
    }

    public static IEnumerable<JsonElement> Arr(JsonElement j, string name)
    {
        // A missing or non-array field yields an empty sequence.
        if (j.ValueKind == JsonValueKind.Object && j.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Array)
            foreach (JsonElement e in v.EnumerateArray()) yield return e;
    }

    public static bool Has(JsonElement j, string name)
    {
        // Only an absent field or JSON null counts as missing; an empty string, 0 or false still
        // counts as present.
        return j.ValueKind == JsonValueKind.Object && j.TryGetProperty(name, out JsonElement v) && v.ValueKind != JsonValueKind.Null && v.ValueKind != JsonValueKind.Undefined;
    }
}
