/*
 * Keeps the room's saved lighting scenes as editable models and requires scene names to be
 * non-empty and unique, ignoring case and surrounding spaces. Load replaces the whole list from
 * the configuration array. Add and Rename both go through the same name check, and Add gives every
 * new scene a fresh Guid even when it duplicates another scene. RenameObject and DeleteObject keep
 * the lights in every scene in step when a room object's id changes or the object is removed.
 */
using Calvavio.ErcBasics.Config;
using Calvavio.ErcDesigner.DataModels;
using System.Collections.ObjectModel;

namespace Calvavio.ErcDesigner.ViewModels;

public sealed class DmxSceneLibraryViewModel
{
    public ObservableCollection<DmxSceneModel> Scenes { get; } = [];

    internal void Load(CfgDmxScene[] scenes)
    {
        Scenes.Clear();
        foreach (CfgDmxScene scene in scenes ?? [])
            Scenes.Add(new DmxSceneModel(scene));
    }

    internal DmxSceneModel Add(string name, DmxSceneModel source = null)
    {
        name = ValidateName(name);
        // A duplicate starts from the source's ToConfig result. Its Id and Name are then
        // overwritten, so the new scene never keeps the source's Id.
        CfgDmxScene scene = source?.ToConfig() ?? new CfgDmxScene();
        scene.Id = Guid.NewGuid();
        scene.Name = name;
        var model = new DmxSceneModel(scene);
        Scenes.Add(model);
        return model;
    }

    internal string SuggestDuplicateName(DmxSceneModel source)
    {
        // For a scene named Warm this tries "Warm copy", then "Warm copy 2", "Warm copy 3" and so
        // on, stopping at the first name no existing scene has.
        string baseName = source.Name + " copy";
        string candidate = baseName;
        for (int suffix = 2; HasName(candidate); suffix++)
            candidate = $"{baseName} {suffix}";
        return candidate;
    }

    internal void Rename(DmxSceneModel scene, string name)
    {
        // Passes the scene itself as the exception, so renaming it to its own name or changing
        // only its case is allowed.
        scene.Name = ValidateName(name, scene);
    }

    private string ValidateName(string name, DmxSceneModel except = null)
    {
        name = name?.Trim();
        if (string.IsNullOrEmpty(name))
            throw new ArgumentException("Enter a scene name.");
        if (HasName(name, except))
            throw new ArgumentException("A scene with this name already exists.");
        return name;
    }

    private bool HasName(string name, DmxSceneModel except = null)
    {
        // Existing names are trimmed before the case-insensitive compare. The candidate is
        // compared as given, which is why ValidateName trims it first.
        return Scenes.Any(scene => scene != except && string.Equals(scene.Name?.Trim(), name, StringComparison.OrdinalIgnoreCase));
    }

    internal void RenameObject(string oldId, string newId)
    {
        foreach (DmxSceneLightModel target in Scenes.SelectMany(scene => scene.Lights).Where(light => light.ObjectId == oldId))
            target.RenameObject(newId);
    }

    internal void DeleteObject(string objectId)
    {
        foreach (DmxSceneModel scene in Scenes)
            foreach (DmxSceneLightModel target in scene.Lights.Where(light => light.ObjectId == objectId).ToArray())
                scene.Lights.Remove(target);
    }
}
