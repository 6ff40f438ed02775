using System;
using System.Reflection;
using System.Runtime.Serialization;

/// <summary>
/// Saved prefs name the game's types with the assembly version that wrote them; those names are
/// bound to the running assembly, so prefs still load after the game is rebuilt.
/// </summary>
public sealed class PrefsVersionDeserializationBinder : SerializationBinder {
    public override Type BindToType(string assemblyName, string typeName) {
        Assembly game = typeof(Prefs).Assembly;
        if (assemblyName.Split(',')[0] == game.GetName().Name) return game.GetType(typeName);
        return Type.GetType(typeName + ", " + assemblyName);
    }
}
