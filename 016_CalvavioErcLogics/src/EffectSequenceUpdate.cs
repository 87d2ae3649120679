/*
 * Checks that an edited logic configuration differs from the loaded one only in event commands and
 * their TimelineObjectOrder, then records new command arrays for each changed event. Both
 * configurations are serialized to XML, stripped of those parts and compared; any other difference
 * makes the constructor throw. Apply first checks that every targeted sequence is still loaded and
 * only then replaces the commands of each one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Calvavio.ErcLogics;

/// <summary>
/// Atomic effect sequence update.
/// </summary>
public sealed class EffectSequenceUpdate
{
    #region Constructor
    /// <summary>
    /// Constructs the command sequence update.
    /// </summary>
    /// <param name="current">The current logic configuration.</param>
    /// <param name="edited">The edited logic configuration.</param>
    public EffectSequenceUpdate(LogicConfiguration current, LogicConfiguration edited)
    {
        _updates = [];
        XDocument currentDocument = ToXml(current);
        XDocument editedDocument = ToXml(edited);
        // Both documents are stripped the same way, so only the remaining content is compared.
        foreach (XDocument compareDocument in new[] { currentDocument, editedDocument })
        {
            if (compareDocument.Root.Element("LogicComponents") is XElement logicComponents)
            {
                logicComponents.Elements("LogicComponent").Elements("Events").Elements("Event").Elements("Commands").Remove();
            }
            if (compareDocument.Root.Element("LogicComponents") is XElement lcForUi)
            {
                // TimelineObjectOrder is removed as well, so reordering it alone never blocks an
                // edit.
                lcForUi.Elements("LogicComponent").Elements("Events").Elements("Event").Elements("TimelineObjectOrder").Remove();
            }
        }
        // Any change to components, events, conditions, settings or scripts throws here, before
        // any update is collected.
        if (!XNode.DeepEquals(currentDocument, editedDocument))
        {
            throw new InvalidOperationException("Only effect sequence commands can be changed while logics are loaded. Unload logics to change components, events, conditions, settings or scripts.");
        }

        // Pairing by index works because the stripped documents are equal, so component and event
        // counts and order match.
        for (int lcIndex = 0; lcIndex < edited.LogicComponents.Length; lcIndex++)
        {
            CfgLogicComponent editedComponent = edited.LogicComponents[lcIndex];
            CfgLogicComponent currentComponent = current.LogicComponents[lcIndex];
            for (int eventIndex = 0; eventIndex < (editedComponent.Events?.Length ?? 0); eventIndex++)
            {
                CfgEvent editedEvent = editedComponent.Events[eventIndex];
                // Unchanged events are skipped; since TimelineObjectOrder is ignored here too, an
                // edit that only reorders it yields no update.
                if (CommandsEqual(currentComponent.Events[eventIndex], editedEvent))
                {
                    continue;
                }

                // For example, component "door1" with a Condition event for condition "c2" gives
                // "door1.Condition.c2".
                string sequenceId = $"{editedComponent.Id}.{editedEvent.EventType}";
                if (editedEvent.EventType is EventType.Condition or EventType.OnCondition)
                {
                    sequenceId += $".{editedEvent.ConditionId}";
                }

                // Commands are sorted by PointInTime; OrderBy is stable, so commands with equal
                // times keep their configured order.
                CommandDefinition[] commands = [.. editedEvent.Commands
                    .Select(CommandDefinition.CreateFromConfig)
                    .OrderBy(c => c.PointInTime)];
                _updates.Add((sequenceId, commands));
            }
        }
    }
    #endregion

    #region Private Methods
    private static bool CommandsEqual(CfgEvent first, CfgEvent second)
    {
        XmlSerializer serializer = new(typeof(CfgEvent));
        return XNode.DeepEquals(Serialize(first), Serialize(second));

        XElement Serialize(CfgEvent ev)
        {
            using MemoryStream stream = new();
            serializer.Serialize(stream, ev);
            stream.Position = 0;
            XElement element = XElement.Load(stream);
            // The serialized event is compared without TimelineObjectOrder.
            element.Element("TimelineObjectOrder")?.Remove();
            return element;
        }
    }

    private static XDocument ToXml(LogicConfiguration config)
    {
        using MemoryStream stream = new();
        config.Serialize(stream);
        // The stream is rewound so that Load reads from the start of the serialized XML.
        stream.Position = 0;
        return XDocument.Load(stream);
    }
    #endregion

    #region Public Members
    /// <summary>
    /// Applies the update to the command sequence manager.
    /// </summary>
    public void Apply()
    {
        // All sequence IDs are checked before any update, so a missing sequence leaves every
        // sequence unchanged.
        if (_updates.Any(update => !CommandSequenceManager.Instance.HasSequence(update.Item1)))
        {
            throw new InvalidOperationException("The effect sequence is no longer loaded. Reload logics before applying edits.");
        }
        foreach ((string sequenceId, CommandDefinition[] commands) in _updates)
        {
            CommandSequenceManager.Instance.UpdateCommands(sequenceId, commands);
        }
    }
    #endregion

    #region Declarations
    /// <summary>
    /// Sequence ID and sorted command array for each changed event, filled by the constructor.
    /// </summary>
    private readonly List<(string, CommandDefinition[])> _updates;
    #endregion
}
