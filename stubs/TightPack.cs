// Stand-in for the TightPack library: a reflection-based binary serializer for [TightPackable] records.
// A record is written as its primary-constructor parameters in order, then its other public settable
// properties in declaration order. A record whose base is a union carries the union tag first.
using System.Reflection;
using System.Text;

namespace TightPack;

public enum GenerateType
{
    Automatic,
}

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
public sealed class TightPackableAttribute(GenerateType generateType = GenerateType.Automatic) : Attribute;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class TightPackUnionAttribute(int tag, Type type) : Attribute
{
    public int Tag { get; } = tag;
    public Type Type { get; } = type;
}

public static class TightPackSerializer
{
    public static byte[] Serialize<T>(ref T value)
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
        {
            Write(writer, typeof(T), value);
        }
        return stream.ToArray();
    }

    /// <summary>The value, or default when the bytes cannot be read (an unknown tag, a short buffer).</summary>
    public static T? Deserialize<T>(ReadOnlySpan<byte> data)
    {
        try
        {
            using var reader = new BinaryReader(new MemoryStream(data.ToArray()), Encoding.UTF8);
            return (T?)Read(reader, typeof(T));
        }
        catch (Exception e) when (e is EndOfStreamException or InvalidDataException or ArgumentException or TargetInvocationException)
        {
            return default;
        }
    }

    private static void Write(BinaryWriter writer, Type type, object? value)
    {
        switch (value)
        {
            case bool v: writer.Write(v); return;
            case byte v: writer.Write(v); return;
            case ushort v: writer.Write(v); return;
            case int v: writer.Write(v); return;
            case long v: writer.Write(v); return;
            case float v: writer.Write(v); return;
            case double v: writer.Write(v); return;
            case Guid v: writer.Write(v.ToByteArray()); return;
        }
        if (type == typeof(string) || type == typeof(byte[]) || type == typeof(int[]))
        {
            WriteArray(writer, value);
            return;
        }
        if (!type.IsValueType)
        {
            writer.Write(value is not null);
            if (value is null)
            {
                return;
            }
        }
        var concrete = value!.GetType();
        if (UnionTag(concrete) is { } tag)
        {
            writer.Write(tag);
        }
        foreach (var (memberType, get, _) in Members(concrete))
        {
            Write(writer, memberType, get(value));
        }
    }

    private static void WriteArray(BinaryWriter writer, object? value)
    {
        switch (value)
        {
            case null:
                writer.Write(-1);
                break;
            case string s:
                var bytes = Encoding.UTF8.GetBytes(s);
                writer.Write(bytes.Length);
                writer.Write(bytes);
                break;
            case byte[] b:
                writer.Write(b.Length);
                writer.Write(b);
                break;
            case int[] ints:
                writer.Write(ints.Length);
                foreach (var i in ints)
                {
                    writer.Write(i);
                }
                break;
        }
    }

    private static object? Read(BinaryReader reader, Type type)
    {
        if (type == typeof(bool)) return reader.ReadBoolean();
        if (type == typeof(byte)) return reader.ReadByte();
        if (type == typeof(ushort)) return reader.ReadUInt16();
        if (type == typeof(int)) return reader.ReadInt32();
        if (type == typeof(long)) return reader.ReadInt64();
        if (type == typeof(float)) return reader.ReadSingle();
        if (type == typeof(double)) return reader.ReadDouble();
        if (type == typeof(Guid)) return new Guid(ReadExactly(reader, 16));
        if (type == typeof(string) || type == typeof(byte[]) || type == typeof(int[]))
        {
            int length = reader.ReadInt32();
            if (length < 0) return null;
            if (type == typeof(int[])) return Enumerable.Range(0, length).Select(_ => reader.ReadInt32()).ToArray();
            var bytes = ReadExactly(reader, length);
            return type == typeof(string) ? Encoding.UTF8.GetString(bytes) : bytes;
        }
        if (!type.IsValueType && !reader.ReadBoolean())
        {
            return null;
        }
        var concrete = type;
        var unionBase = UnionBase(type);
        if (unionBase is not null)
        {
            byte tag = reader.ReadByte();
            concrete = Unions(unionBase).FirstOrDefault(u => u.Tag == tag)?.Type
                ?? throw new InvalidDataException($"unknown union tag {tag}");
            if (!type.IsAssignableFrom(concrete))
            {
                throw new InvalidDataException($"tag {tag} is not a {type.Name}");
            }
        }
        var members = Members(concrete);
        var values = members.Select(m => Read(reader, m.Type)).ToArray();
        var ctor = PrimaryConstructor(concrete);
        int count = ctor.GetParameters().Length;
        var result = ctor.Invoke(values[..count]);
        for (int i = count; i < members.Count; i++)
        {
            members[i].Set!(result, values[i]);
        }
        return result;
    }

    private static byte[] ReadExactly(BinaryReader reader, int count)
    {
        var bytes = reader.ReadBytes(count);
        return bytes.Length == count ? bytes : throw new EndOfStreamException();
    }

    private static IEnumerable<TightPackUnionAttribute> Unions(Type type) => type.GetCustomAttributes<TightPackUnionAttribute>(false);

    /// <summary>The union type that lists <paramref name="type"/> (or is it), if any.</summary>
    private static Type? UnionBase(Type type)
    {
        for (var t = type; t is not null; t = t.BaseType)
        {
            if (Unions(t).Any())
            {
                return t;
            }
        }
        return null;
    }

    private static byte? UnionTag(Type concrete) =>
        UnionBase(concrete) is { } union ? (byte?)Unions(union).FirstOrDefault(u => u.Type == concrete)?.Tag : null;

    private static ConstructorInfo PrimaryConstructor(Type type) =>
        type.GetConstructors()
            .Where(c => !c.GetParameters().Any(p => p.ParameterType == type))
            .OrderByDescending(c => c.GetParameters().Length)
            .First();

    private static List<(Type Type, Func<object, object?> Get, Action<object, object?>? Set)> Members(Type type)
    {
        var parameters = PrimaryConstructor(type).GetParameters();
        var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
        var members = parameters
            .Select(p => properties.First(prop => prop.Name == p.Name))
            .Select(prop => (prop.PropertyType, (Func<object, object?>)prop.GetValue, (Action<object, object?>?)null))
            .ToList();
        members.AddRange(properties
            .Where(prop => prop.SetMethod is { IsPublic: true } && parameters.All(p => p.Name != prop.Name))
            .Select(prop => (prop.PropertyType, (Func<object, object?>)prop.GetValue, (Action<object, object?>?)prop.SetValue)));
        return members;
    }
}
