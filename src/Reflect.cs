using System;
using System.Collections.Generic;
using System.Reflection;

namespace PeakQuickBoard;

/// <summary>
/// Reflection helpers for the game's types, which the plugin does not reference. Members of any
/// visibility are found, on the type or its base types; a null type or object, or a missing member,
/// gives null (or does nothing) instead of throwing.
/// </summary>
internal static class Reflect
{
    private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance |
                                     BindingFlags.Static | BindingFlags.DeclaredOnly;

    /// <summary>A type by full name (generic ones as "Name`1") in any loaded assembly, or null.</summary>
    public static Type Type(string fullName)
    {
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type t = assembly.GetType(fullName, false);
            if (t != null) return t;
        }
        return null;
    }

    /// <summary>The first method by that name.</summary>
    public static MethodInfo Method(Type type, string name)
    {
        for (Type t = type; t != null; t = t.BaseType)
            foreach (MethodInfo m in t.GetMethods(Any))
                if (m.Name == name) return m;
        return null;
    }

    /// <summary>The overload with exactly these parameter types.</summary>
    public static MethodInfo Method(Type type, string name, Type[] parameters)
    {
        for (Type t = type; t != null; t = t.BaseType)
        {
            MethodInfo m = t.GetMethod(name, Any, null, parameters, null);
            if (m != null) return m;
        }
        return null;
    }

    // Found once per type, name and kind (missing ones too): the HUD and the menu read and set members every frame.
    private static readonly Dictionary<(Type, string, BindingFlags), MemberInfo> Members = new();

    private static MemberInfo Member(Type type, string name, BindingFlags kind)
    {
        if (Members.TryGetValue((type, name, kind), out MemberInfo known)) return known;
        MemberInfo found = null;
        for (Type t = type; t != null && found == null; t = t.BaseType)
            found = (MemberInfo)t.GetField(name, Any & ~(BindingFlags.Instance | BindingFlags.Static) | kind)
                    ?? t.GetProperty(name, Any & ~(BindingFlags.Instance | BindingFlags.Static) | kind);
        return Members[(type, name, kind)] = found;
    }

    private static object Read(MemberInfo m, object target) =>
        m is FieldInfo f ? f.GetValue(target) : m is PropertyInfo p && p.CanRead ? p.GetValue(target) : null;

    public static object Get(object o, string name) =>
        o == null ? null : Read(Member(o.GetType(), name, BindingFlags.Instance), o);

    public static void Set(object o, string name, object value)
    {
        switch (o == null ? null : Member(o.GetType(), name, BindingFlags.Instance))
        {
            case FieldInfo f: f.SetValue(o, value); break;
            case PropertyInfo p when p.CanWrite: p.SetValue(o, value); break;
        }
    }

    public static object GetStatic(Type type, string name) =>
        type == null ? null : Read(Member(type, name, BindingFlags.Static), null);

    /// <summary>The type of an instance field or property, or null.</summary>
    public static Type MemberType(Type type, string name)
    {
        MemberInfo m = Member(type, name, BindingFlags.Instance);
        return (m as FieldInfo)?.FieldType ?? (m as PropertyInfo)?.PropertyType;
    }
}
