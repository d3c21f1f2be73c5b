using System.Reflection;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;

namespace FenbeVel.Tests;

/// <summary>A small model for the modeling tools, and access to the private steps of their view models.</summary>
internal static class ModelingTestModel
{
    public static Document NewDocument(out Level ground, out Level first, out WallType wallType)
    {
        var doc = new Document();
        using var t = new Transaction(doc, "Model");
        t.Start();
        ground = doc.Add(new Level { Name = "L0", Elevation = 0 });
        first = doc.Add(new Level { Name = "L1", Elevation = 10 });
        wallType = doc.Add(new WallType { Name = "Generic 200" });
        t.Commit();
        return doc;
    }

    public static T InTransaction<T>(Document doc, Func<T> action)
    {
        using var t = new Transaction(doc, "Test");
        t.Start();
        T result = action();
        t.Commit();
        return result;
    }

    /// <summary>A view model without its constructor, which reaches WPF; fields are set by the test.</summary>
    public static T Bare<T>(params (string Field, object Value)[] fields)
    {
        var vm = (T)RuntimeHelpers.GetUninitializedObject(typeof(T));
        foreach (var (field, value) in fields) Set(vm, field, value);
        return vm;
    }

    public static void Set(object target, string field, object value)
    {
        FieldInfo info = null;
        for (Type t = target.GetType(); t != null && info == null; t = t.BaseType)
            info = t.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        Assert.NotNull(info);
        info.SetValue(target, value);
    }

    public static object Call(object target, string method, params object[] args) =>
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(target, args);

    public static object CallStatic(Type type, string method, params object[] args) =>
        type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, args);
}
