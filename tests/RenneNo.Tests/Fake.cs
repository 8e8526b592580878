using System.Reflection;

namespace RenneNo.Tests;

/// <summary>
/// A stand-in for any service interface: a member with a handler in On (by name) runs it; any other
/// returns the default of its type, with Task results completed.
/// </summary>
public class Fake<T> : DispatchProxy where T : class
{
    public Dictionary<string, Func<object?[], object?>> On { get; } = new();
    public List<string> Calls { get; } = new();

    public static Fake<T> Create() => (Fake<T>)(object)DispatchProxy.Create<T, Fake<T>>();

    public T Object => (T)(object)this;

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        Calls.Add(method!.Name);
        if (On.TryGetValue(method.Name, out var handler))
        {
            return handler(args ?? []);
        }
        var type = method.ReturnType;
        if (type == typeof(Task))
        {
            return Task.CompletedTask;
        }
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
        {
            var result = type.GetGenericArguments()[0];
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(result)
                .Invoke(null, [result.IsValueType ? Activator.CreateInstance(result) : null]);
        }
        return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
    }
}
