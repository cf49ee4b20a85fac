// The stand-in for the Calrino service and for the Mapbox geocoder, for this machine: it answers the
// calls of shared/api-contract.md and builds each export as a real .3dm with Rhino3dm.
using System.Collections.Concurrent;
using System.Drawing;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace CalrinoApi;

public static class Program
{
    record Crs(string Code, string Name);
    record Layer(string Code, string Name, Color Color);

    // An export being built: its status answer as the poller sees it, and its file once done.
    sealed class Export
    {
        public volatile object Answer = new { status = "processing", progress = 0 };
        public volatile bool Done;
        public string Path;
    }

    static readonly Layer[] Layers =
    {
        new("buildings", "Buildings", Color.Gray), new("roads", "Roads", Color.DimGray), new("terrain", "Terrain", Color.Tan),
        new("water", "Water", Color.SteelBlue), new("greenery", "Greenery", Color.ForestGreen),
    };

    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory }).Build();
        // The accepted keys: --keys a,b or the environment variable CALRINO_API_KEYS.
        var keys = (app.Configuration["keys"] ?? app.Configuration["CALRINO_API_KEYS"] ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var mapboxToken = "pk." + Guid.NewGuid().ToString("N");
        var exports = new ConcurrentDictionary<string, Export>();
        var folder = Directory.CreateTempSubdirectory("calrino-api-").FullName;
        app.Lifetime.ApplicationStopped.Register(() => { try { Directory.Delete(folder, true); } catch (IOException) { } });
        // places.tsv: a comment line, a header line, then name, latitude and longitude.
        var places = File.ReadLines(Path.Combine(app.Environment.ContentRootPath, "places.tsv")).Skip(2)
            .Select((line, index) => (Id: "place." + (index + 1), Cells: line.Split('\t'))).ToArray();

        // The accepted key that the request carries, or null.
        string KeyOf(HttpRequest request) => keys.FirstOrDefault(key => request.Headers.Authorization == "Bearer " + key);
        IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

        app.MapGet("/v1/config", (HttpRequest request) => Results.Json(new
        {
            tokens = new { mapboxAccessToken = mapboxToken },
            layers = Layers.Select(layer => new { code = layer.Code, name = layer.Name }),
            account = KeyOf(request) is string key ? new { email = $"user-{string.Concat(key.Take(8)).ToLowerInvariant()}@example.com" } : null,
        }));

        app.MapGet("/v1/crs-options", (string lat, string lon) =>
            Parse(lat) is double latitude && Parse(lon) is double longitude && Math.Abs(latitude) <= 90 && Math.Abs(longitude) <= 180
                ? Results.Json(new { options = CrsOptions(latitude, longitude) })
                : Error(400, "lat (-90..90) and lon (-180..180) are required"));

        app.MapPost("/v1/exports", async (HttpRequest request) =>
        {
            if (KeyOf(request) == null) return Error(401, "the API key is missing or not accepted");
            JsonObject body;
            try { body = await JsonNode.ParseAsync(request.Body) as JsonObject; }
            catch (JsonException) { body = null; }
            var bounds = body?["bounds"] as JsonObject;
            double? s = Number(bounds?["s"]), w = Number(bounds?["w"]), n = Number(bounds?["n"]), e = Number(bounds?["e"]);
            if (!(s >= -90 && s < n && n <= 90 && w >= -180 && w < e && e <= 180))
                return Error(400, "the bounds must be a box: s < n and w < e, in degrees");
            var requested = (body["geometry"] as JsonArray ?? new JsonArray()).Select(node => node?.ToString()).ToList();
            var layers = Layers.Where(layer => requested.Contains(layer.Code)).ToArray();
            if (layers.Length == 0) return Error(400, "no known layer code was requested");
            var units = (Text(body["units"]) ?? "m") switch
            {
                "m" => UnitSystem.Meters, "mm" => UnitSystem.Millimeters, "ft" => UnitSystem.Feet, "in" => UnitSystem.Inches,
                _ => UnitSystem.None,
            };
            if (units == UnitSystem.None) return Error(400, "the units must be m, mm, ft or in");

            double latitude = (s.Value + n.Value) / 2, longitude = (w.Value + e.Value) / 2;
            var options = CrsOptions(latitude, longitude);
            var crs = Text((body["export"] as JsonObject)?["crs"]) ?? options[0].Code;
            var name = options.FirstOrDefault(option => option.Code == crs)?.Name ?? crs;
            var id = Guid.NewGuid().ToString("N");
            var downloadUrl = $"{request.Scheme}://{request.Host}/v1/exports/{id}/file";
            var job = exports[id] = new Export { Path = Path.Combine(folder, id + ".3dm") };
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(500);
                    job.Answer = new { status = "processing", progress = 50 };
                    WriteModel(job.Path, s.Value, w.Value, n.Value, e.Value, layers, units);
                    await Task.Delay(700);
                    job.Done = true;
                    var spatialReference = new { crs, name, origin = new { lat = latitude, lon = longitude } };
                    job.Answer = new { status = "done", downloadUrl, spatialReference };
                }
                catch (Exception exception)
                {
                    job.Answer = new { status = "failed", error = exception.Message };
                }
            });
            return Results.Json(new { id }, statusCode: 202);
        });

        app.MapGet("/v1/exports/{id}", (string id) =>
            exports.TryGetValue(id, out var job) ? Results.Json(job.Answer) : Error(404, "unknown export"));

        app.MapGet("/v1/exports/{id}/file", (string id) =>
            exports.TryGetValue(id, out var job) && job.Done
                ? Results.File(job.Path, "application/octet-stream", id + ".3dm")
                : Error(404, "no finished export has this id"));

        app.MapGet("/geocoding/v5/mapbox.places/{query}.json",
            (string query, [FromQuery(Name = "access_token")] string accessToken, int? limit) =>
                accessToken != mapboxToken ? Error(401, "Not Authorized - Invalid Token") : Results.Json(new
                {
                    features = places.Where(place => place.Cells[0].Contains(query, StringComparison.OrdinalIgnoreCase)).Take(limit ?? 5)
                        .Select(place => new { id = place.Id, place_name = place.Cells[0], center = new[] { Parse(place.Cells[2]), Parse(place.Cells[1]) } }),
                }));

        return app;
    }

    static double? Parse(string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;

    static double? Number(JsonNode node) => node is JsonValue ? Parse(node.ToString()) : null;

    static string Text(JsonNode node) => node is JsonValue && node.ToString() is { Length: > 0 } text ? text : null;

    static Crs[] CrsOptions(double lat, double lon)
    {
        int zone = Math.Min(60, (int)Math.Floor((lon + 180) / 6) + 1);
        return new Crs[]
        {
            lat >= 0 ? new($"EPSG:326{zone:00}", $"WGS 84 / UTM zone {zone}N") : new($"EPSG:327{zone:00}", $"WGS 84 / UTM zone {zone}S"),
            new("EPSG:3857", "WGS 84 / Pseudo-Mercator"), new("EPSG:4326", "WGS 84"),
        };
    }

    // The site model: the bounds around their centre (the Earth anchor) in model units, one layer a code.
    static void WriteModel(string path, double s, double w, double n, double e, Layer[] layers, UnitSystem units)
    {
        double lat = (s + n) / 2, lon = (w + e) / 2, scale = RhinoMath.UnitScale(UnitSystem.Meters, units);
        double halfWidth = (e - w) / 2 * 111320 * Math.Cos(lat * Math.PI / 180) * scale, halfDepth = (n - s) / 2 * 110540 * scale;
        // x and y in halves of the box from its centre, z in metres.
        Point3d At(double x, double y, double z = 0) => new(x * halfWidth, y * halfDepth, z * scale);
        using var file = new File3dm();
        file.Settings.ModelUnitSystem = units;
        file.EarthAnchorPoint = new EarthAnchorPoint
        {
            EarthBasepointLatitude = lat, EarthBasepointLongitude = lon, ModelBasePoint = Point3d.Origin,
            ModelNorth = Vector3d.YAxis, ModelEast = Vector3d.XAxis, Name = "Calrino Site Origin",
        };
        var attributes = new ObjectAttributes();
        foreach (var layer in layers)
        {
            attributes = new ObjectAttributes { LayerIndex = file.AllLayers.AddLayer(layer.Name, layer.Color) };
            if (layer.Code == "buildings")
                for (double x = -0.5; x <= 0.5; x += 0.5)
                    for (double y = -0.5; y <= 0.5; y += 0.5)
                        file.Objects.AddExtrusion(Extrusion.CreateBoxExtrusion(new Box(new BoundingBox(
                            At(x - 0.125, y - 0.125), At(x + 0.125, y + 0.125, 12 + 12 * (x + y + 1)))), true), attributes);
            if (layer.Code == "roads")
                foreach (var (from, to) in new[] { (At(-1, 0.25), At(1, 0.25)), (At(0.25, -1), At(0.25, 1)) })
                    file.Objects.AddLine(from, to, attributes);
            if (layer.Code == "terrain")
                file.Objects.AddMesh(Mesh.CreateFromSurfaceControlNet(new PlaneSurface(Plane.WorldXY,
                    new Interval(-halfWidth, halfWidth), new Interval(-halfDepth, halfDepth))), attributes);
            if (layer.Code == "water")
                file.Objects.AddCircle(new Circle(At(0.8, -0.8), Math.Min(halfWidth, halfDepth) / 10), attributes);
            if (layer.Code == "greenery")
                file.Objects.AddPolyline(new Rectangle3d(Plane.WorldXY, At(-0.95, 0.15), At(-0.65, 0.35)).ToPolyline(), attributes);
        }
        // One block, a tree, with one instance on the last layer (Greenery when it was asked for).
        var trunk = new LineCurve(Point3d.Origin, new Point3d(0, 0, 4 * scale));
        var crown = new ArcCurve(new Circle(new Plane(new Point3d(0, 0, 4 * scale), Vector3d.ZAxis), 2 * scale));
        int tree = file.AllInstanceDefinitions.Add("Tree", "A tree of the site model", Point3d.Origin, new GeometryBase[] { trunk, crown }, new[] { attributes, attributes });
        file.Objects.AddInstanceObject(tree, Transform.Translation(At(-0.8, 0.25) - Point3d.Origin), attributes);
        if (!file.Write(path, 8)) throw new IOException("Rhino3dm could not write the model.");
    }
}
