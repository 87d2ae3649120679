/*
 * Describes how a Lock Logic Component is wired. It resolves the component's Output and Input IDs
 * against the room's object collection and returns anonymous objects that explain each setting.
 * The objects also state plainly that no live state is included. References works in the reverse
 * direction: it scans all locks for those that use a given object ID.
 */
using System.Linq;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;

namespace Calvavio.ErcDesigner.Services.AISupport.Tools;

/// <summary>
/// Provides the engineering meaning of configured Lock Input and Output settings.
/// Live values are not read and configured data is never changed.
/// </summary>
internal static class AiLockIoKnowledge
{
	/// <summary>
	/// Solved maps to the "on" label, and DontCare maps to fixed text. Every other start condition
	/// falls through to the "off" label.
	/// </summary>
	public static string ReadyState(LogicComponentModel component)
	{
		return component.StartCondition switch
		{
			StartConditionType.DontCare => "Don't care",
			StartConditionType.Solved => component.LockReadyOnLabel,
			_ => component.LockReadyOffLabel
		};
	}

	public static object Describe(LogicComponentModel component)
	{
		var objects = RoomDirector.Instance.ObjectCollection;
		// A virtual lock has no applicable output, so its OutputId is ignored and reported as
		// null.
		string? outputId = component.IsVirtual ? null : component.OutputId;
		// The "as" casts mean an ID that matches an object of another type still yields null. In
		// that case AttachedInObjectSet is reported as false.
		OutputModel? output = objects.FirstOrDefault(item => item.Id == outputId) as OutputModel;
		InputModel? input = objects.FirstOrDefault(item => item.Id == component.InputId) as InputModel;

		// Only Mechanical locks report a true locked state. ElectroMagnetic and Virtual feedback
		// reflects door position only, which is why the labels switch to Closed/Open.
		bool hardware = component.LockType == LockType.Mechanical;
		return new
		{
			IsReadOnlyContext = true,
			HasRuntimeStateAccess = false,
			LogicComponentName = new
			{
				Label = "Logic Component Name",
				Value = component.Name,
				Meaning = "Use Lock/Unlock Functions; do not drive the underlying Output directly for a lock/unlock request."
			},
			OutputController = new
			{
				ObjectId = outputId,
				Label = "Output",
				AttachedInObjectSet = output != null,
				ConfiguredInvert = output?.Invert,
				IsApplicable = !component.IsVirtual
			},
			Input = new
			{
				ObjectId = component.InputId,
				Label = "Input",
				AttachedInObjectSet = input != null,
				ConfiguredInvert = input?.Invert,
				DoorInputLabel = component.DoorInputLabel,
				LockedFeedbackLabel = hardware ? "Locked state" : "Door position only; does not confirm locked",
				LockedFeedbackMeaning = hardware
					? "Locked"
					: "Closed",
				UnlockedFeedbackMeaning = hardware
					? "Unlocked"
					: "Open",
				ActiveValueMeaning = "Processed Input value: zero inactive; nonzero active. No live value or electrical measurement is returned."
			},
			ReadyArea = new
			{
				ReadyStateLabel = component.LockReadyLabel,
				ReadyStateMeaning = ReadyState(component),
				HasDoorPositionCondition = component.HasDoorPositionCondition,
				DoorPositionMeaning = !component.HasDoorPositionCondition ||
				                     component.DoorPositionCondition == DoorPositionConditionType.None
					? "Don't care"
					: component.DoorPositionCondition.ToString(),
				CombinationLogic = "AND; without Input ID door position is Don't care"
			},
			MustBeConfigured = new[]
			{
				"lockType",
				"lockOutputId",
				"feedbackInputId",
				"pulseDurationMilliseconds",
				"readyCondition",
				"doorPositionCondition",
				"startDefault",
				"resetDefault",
				"Object inversion",
				"hardware assignments"
			}
		};
	}

	/// <summary>
	/// A single lock can contribute two entries, one for each role, when its output and input both
	/// equal objectId. Outputs of virtual locks are never matched.
	/// </summary>
	public static object[] References(string objectId)
	{
		return RoomDirector.Instance.LogicComponentViewModel.LockCollection
			.Where(component =>
				(!component.IsVirtual && component.OutputId == objectId) ||
				component.InputId == objectId)
			.SelectMany(component => new[]
			{
				!component.IsVirtual && component.OutputId == objectId
					? new
					{
						LogicComponentName = component.Name,
						LockType = component.LockType.ToString(),
						RoleLabel = "Lock Output ID",
						ConfiguredInRoomDocument = true
					}
					: null,
				component.InputId == objectId
					? new
					{
						LogicComponentName = component.Name,
						LockType = component.LockType.ToString(),
						RoleLabel = component.DoorInputLabel,
						ConfiguredInRoomDocument = true
					}
					: null
			})
			.Where(reference => reference != null)
			.Cast<object>()
			.ToArray();
	}
}
