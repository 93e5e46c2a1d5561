using System.Linq;
using System.Text.Json;

namespace QuadeNix;

/// How the receiver may serve a tile — derived from the hub policy.
/// Pure functions, independently testable.
public static class Tiles
{
    /// A tile opens natively when its policy is not recorded and lists rdp
    /// among its allowed clients.
    public static bool Native(JsonElement it)
    {
        var po = DorroBex.Json.Obj(it, "policy");
        // A policy without a recorded key counts as recorded, so native launch requires an
        // explicit false.
        bool recorded = !DorroBex.Json.Has(po, "recorded") || DorroBex.Json.Bool(po, "recorded");
        return !recorded && DorroBex.Json.Arr(po, "clients").Any(x => x.ValueKind == JsonValueKind.String && x.GetString() == "rdp");
    }

    /// Whether the hub policy marks the tile as accelerated.
    public static bool Accel(JsonElement it)
    {
        var po = DorroBex.Json.Obj(it, "policy");
        // A missing accel key means not accelerated.
        return DorroBex.Json.Has(po, "accel") && DorroBex.Json.Bool(po, "accel");
    }
}
