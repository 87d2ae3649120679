/*
 * Holds one override per source and resolves them by fixed priority: support wins over a room
 * preset, which wins over a hint, whatever order they were set in.
 */
namespace Calvavio.ErcControl.Lighting;

internal sealed class LightingOverrideLayers
{
    private LightingOverrideValue? _hint;
    private LightingOverrideValue? _support;
    private LightingOverrideValue? _roomPreset;

    public LightingOverrideValue? Effective => _support ?? _roomPreset ?? _hint;

    public bool HasSupportOrRoomPreset => _support is not null || _roomPreset is not null;

    public bool Set(LightingOverrideSource source, LightingOverrideValue value)
    {
        LightingOverrideValue? previousValue = Effective;
        switch (source)
        {
            case LightingOverrideSource.Support:
                _support = value;
                break;
            case LightingOverrideSource.Hint:
                _hint = value;
                break;
            case LightingOverrideSource.RoomPreset:
                _roomPreset = value;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(source));
        }
        // Record equality compares by value, so the result is true only when the winning override
        // actually changed. Setting a hint while support is active returns false.
        return Effective != previousValue;
    }
}
