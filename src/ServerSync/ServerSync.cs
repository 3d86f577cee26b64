/*
 * Wraps BepInEx config entries and custom values in typed classes whose AssignLocalValue either
 * writes the live value or only records a local value, depending on state the entry holds.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;
using ServerSync;

namespace ServerSync;

internal class ConfigurationManagerAttributes
{
    [UsedImplicitly] public bool? ReadOnly = false;
}

[PublicAPI]
internal abstract class OwnConfigEntryBase
{
    public abstract ConfigEntryBase BaseConfig { get; }
    public bool SynchronizedConfig = true;
    public object? LocalBaseValue;
}

[PublicAPI]
internal class SyncedConfigEntry<T> : OwnConfigEntryBase
{
    public readonly ConfigEntry<T> SourceConfig;

    public SyncedConfigEntry(ConfigEntry<T> sourceConfig) => SourceConfig = sourceConfig;

    public override ConfigEntryBase BaseConfig => SourceConfig;

    public T Value
    {
        get => SourceConfig.Value;
        set => SourceConfig.Value = value;
    }

    public void AssignLocalValue(T value)
    {
        // While LocalBaseValue is null the value goes straight into the BepInEx entry; once it is
        // set, only the stored local value changes.
        if (LocalBaseValue == null)
            Value = value;
        else
            LocalBaseValue = value;
    }
}

[JetBrains.Annotations.PublicAPI]
internal sealed class CustomSyncedValue<T> : CustomSyncedValueBase
{
    public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default!, int priority = 0) : base(configSync, identifier, typeof(T), priority) => Value = value;

    public T Value
    {
        // Casts the untyped value held by the base class; the setter boxes it back.
        get => (T)BoxedValue;
        set => BoxedValue = value!;
    }

    public void AssignLocalValue(T value)
    {
        // With localIsOwner set the live value is written; otherwise only LocalBaseValue records
        // it.
        if (localIsOwner)
            Value = value;
        else
            LocalBaseValue = value;
    }
}
