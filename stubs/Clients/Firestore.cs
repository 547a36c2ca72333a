// Stand-in for Google.Cloud.Firestore (not to be had here): only the members arxServer calls.
// Each document is a JSON file under the data folder: the setting FIRESTORE_DATA, else "firestore" beside the program.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;

namespace Google.Cloud.Firestore;

public class FirestoreDb
{
    internal static readonly JsonSerializerOptions json = new() { TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { Convertible } } };
    internal readonly string root;

    FirestoreDb(string root) => this.root = root;

    /// <summary>
    /// This stub ignores the project id, while Firestore opens that project's database.
    /// </summary>
    public static FirestoreDb Create(string projectId) =>
        new(Environment.GetEnvironmentVariable("FIRESTORE_DATA") ?? Path.Combine(AppContext.BaseDirectory, "firestore"));

    // As Firestore converts values: no decimal, a class only with [FirestoreData], and only its [FirestoreProperty] properties.
    static void Convertible(JsonTypeInfo info)
    {
        if (info.Type == typeof(decimal))
            throw new ArgumentException("Unable to convert value of type System.Decimal");
        if (info.Kind != JsonTypeInfoKind.Object)
            return;
        if (!info.Type.IsDefined(typeof(FirestoreDataAttribute), false))
            throw new ArgumentException("Unable to create converter for type " + info.Type.FullName);
        foreach (var property in info.Properties.Where(p => p.AttributeProvider?.IsDefined(typeof(FirestorePropertyAttribute), false) != true).ToList())
            info.Properties.Remove(property);
    }

    public CollectionReference Collection(string path) => new(this, path.Trim('/'));
    public DocumentReference Document(string path) => new(this, path.Trim('/'));
}

public class CollectionReference(FirestoreDb db, string path)
{
    public DocumentReference Document(string id) => new(db, path + "/" + id);

    public Task<QuerySnapshot> GetSnapshotAsync()
    {
        var dir = Path.Combine(db.root, path);
        var files = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.json") : [];
        return Task.FromResult(new QuerySnapshot(files.Select(f =>
            new DocumentReference(db, path + "/" + Path.GetFileNameWithoutExtension(f)).Read()).ToList()));
    }
}

public class DocumentReference(FirestoreDb db, string path)
{
    string file => Path.Combine(db.root, path + ".json");

    internal DocumentSnapshot Read() => new(this, File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file))!.AsObject() : null);

    public Task<DocumentSnapshot> GetSnapshotAsync() => Task.FromResult(Read());

    public Task CreateAsync(object data) => Task.Run(() =>
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // An existing document makes this stub throw an IOException, while Firestore throws an
        // RpcException with status AlreadyExists.
        using var stream = new FileStream(file, FileMode.CreateNew);
        JsonSerializer.Serialize(stream, data, data.GetType(), FirestoreDb.json);
    });

    /// <summary>
    /// The options are ignored and the data is always merged, while Firestore replaces the whole
    /// document unless a merge option is given.
    /// </summary>
    public Task SetAsync(object data, SetOptions options)
    {
        var fields = Read().fields ?? new JsonObject();
        Merge(fields, JsonSerializer.SerializeToNode(data, data.GetType(), FirestoreDb.json)!.AsObject());
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file + ".tmp", fields.ToJsonString());
        File.Move(file + ".tmp", file, true);
        return Task.CompletedTask;
    }

    public Task DeleteAsync()
    {
        File.Delete(file);
        return Task.CompletedTask;
    }

    static void Merge(JsonObject into, JsonObject from)
    {
        foreach (var (key, value) in from.ToList())
        {
            if (value is JsonObject inner && into[key] is JsonObject outer)
                Merge(outer, inner);
            else
                into[key] = value?.DeepClone();
        }
    }
}

public class DocumentSnapshot(DocumentReference reference, JsonObject? fields)
{
    internal readonly JsonObject? fields = fields;
    public DocumentReference Reference => reference;
    public bool Exists => fields != null;

    public Dictionary<string, object> ToDictionary() => fields!.ToDictionary(f => f.Key, f => Plain(f.Value));

    public T ConvertTo<T>() => fields!.Deserialize<T>(FirestoreDb.json)!;

    /// <summary>
    /// Every number comes back as a double in this stub, while Firestore gives integer fields as
    /// long.
    /// </summary>
    static object Plain(JsonNode? node) => node?.GetValueKind() switch
    {
        JsonValueKind.String => node.GetValue<string>(),
        JsonValueKind.Number => node.GetValue<double>(),
        JsonValueKind.True or JsonValueKind.False => node.GetValue<bool>(),
        JsonValueKind.Object => node.AsObject().ToDictionary(f => f.Key, f => Plain(f.Value)),
        JsonValueKind.Array => node.AsArray().Select(Plain).ToList(),
        _ => null!,
    };
}

public class QuerySnapshot(IReadOnlyList<DocumentSnapshot> documents)
{
    public IReadOnlyList<DocumentSnapshot> Documents => documents;
}

public class SetOptions
{
    public static readonly SetOptions MergeAll = new();
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class FirestoreDataAttribute : Attribute;

[AttributeUsage(AttributeTargets.Property)]
public sealed class FirestorePropertyAttribute : Attribute;
