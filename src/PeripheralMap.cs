using Il2CppSLZ.Graphics2.VRS;
using UnityEngine;
using VRSRenderFeature = UnityEngine.Rendering.Universal.VRSRenderFeature;

// Peripheral shading chosen in BoneMenu; the default keeps the game preset.
public enum PeripheralRate {
    Preset,
    Balanced,
    Performance,
}

// Writes a gaze-centred tile map into BONELAB's hardware shading-rate resource.
internal static class PeripheralMap {
    // Sharp window width in percent of each eye's view.
    internal static int WindowPercent = 32;
    internal static PeripheralRate Requested;
    internal static long LastAttempt = -2000;
    internal static string Status = "Tile map: not written";
    /// <summary>
    /// The centers last written to each shading-rate view and when; a view is dropped once its
    /// map no longer holds.
    /// </summary>
    private static readonly Dictionary<nint, (Vector4 Centers, long Time)> written = [];
    private static Texture2D? upload;
    // Kept with the upload texture, so a frame's map allocates nothing.
    private static byte[] tiles = [];

    internal static void Reset(PeripheralRate? quality) {
        if (quality.HasValue) Requested = quality.Value;
        written.Clear();
    }

    internal static void Install() {
        // The game's features report whether this GPU takes a shading-rate map at all.
        if (!Resources.FindObjectsOfTypeAll<VRSRenderFeature>().Any(feature => feature.SupportsVRS))
            throw new NotSupportedException("No VRS render feature supports hardware VRS.");
    }

    internal static void Dispose() {
        if (upload) UnityEngine.Object.Destroy(upload!);
        upload = null;
        written.Clear();
    }

    internal static void Prepare(ShadingRateResource resource, Vector4 gaze, int reduction) {
        LastAttempt = Environment.TickCount64;
        var texture = resource.shadingRateTexture;
        if (!texture) {
            Status = "Tile map: no shading-rate texture";
            return;
        }
        byte full = RateIndex(resource, 1), ring = RateIndex(resource, 2);
        byte periphery = RateIndex(resource, Requested == PeripheralRate.Performance ? 4 : 2);
        // The same radius and shortened transition as the RDM window, e.g. 32% with Balanced
        // and no shortening gives 0.16 and 0.28.
        float inner = WindowPercent / 200f;
        float outer = inner + (Requested == PeripheralRate.Performance ? 0.06f : 0.12f) *
            (1 - reduction / 100f);
        int width = texture!.width, height = texture.height;
        if (!upload || upload!.width != width || upload.height != height) {
            if (upload) UnityEngine.Object.Destroy(upload!);
            upload = new Texture2D(width, height, TextureFormat.R8, false);
            tiles = new byte[width * height];
        }
        for (int slice = 0; slice < texture.volumeDepth; slice++) {
            // Slice 0 is the left eye and takes the left center; slice 1 the right.
            Vector2 center = slice == 0 ? new(gaze.x, gaze.y) : new(gaze.z, gaze.w);
            for (int i = 0; i < tiles.Length; i++) {
                float dx = (i % width + 0.5f) / width - center.x;
                float dy = (i / width + 0.5f) / height - center.y;
                float distance = MathF.Sqrt(dx * dx + dy * dy);
                tiles[i] = distance <= inner ? full : distance <= outer ? ring : periphery;
            }
            upload.LoadRawTextureData(tiles);
            upload.Apply();
            Graphics.CopyTexture(upload, 0, texture, slice);
        }
        written[resource.SRRViewPtr] = (gaze, LastAttempt);
        var rate = resource.LUTTable[periphery];
        Status = $"Tile map: {rate.x}x{rate.y} periphery, sharp window {WindowPercent}%";
    }

    // The table's index for a size x size rate; a rate coarser than the table allows up to
    // maxShadingRate falls back to the coarsest that it does.
    private static byte RateIndex(ShadingRateResource resource, int size) {
        var table = resource.LUTTable;
        int best = 0;
        for (int i = 0; i < table.Length && i <= resource.maxShadingRate; i++) {
            if (table[i].x == size && table[i].y == size) return (byte)i;
            if (table[i].x * table[i].y > table[best].x * table[best].y) best = i;
        }
        return (byte)best;
    }

    internal static void Invalidate(nint view) {
        written.Remove(view);
    }

    internal static string HardwareCenters(long now) {
        var last = written.Values.OrderByDescending(map => map.Time).FirstOrDefault();
        return written.Count > 0 && now - last.Time < 500
            ? $"Tiles L {last.Centers.x:F2},{last.Centers.y:F2}  R {last.Centers.z:F2},{last.Centers.w:F2}"
            : "Tiles: no recent tile centers";
    }
}
