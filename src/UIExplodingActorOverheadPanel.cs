/*
 * Shows an overhead label for an actor with its HP number and a damage-level text. It appears only
 * when the selected coordinate is near the actor, or near a linked deposit actor. It also appears
 * when the HP in the Active and Calc states differs. UpdateUI decides each call whether to hide,
 * show or just refresh the label.
 */
using UnityEngine;

public class UIExplodingActorOverheadPanel : UIOverheadPanel
{
	[SerializeField]
	private UILocalisedTMPTextBox numberTextBox;

	[SerializeField]
	private UILocalisedTMPTextBox damageLevelTextBox;

	[SerializeField]
	private UILocalisedTMPTextBox actorName;

	public override void OnLMAwake()
	{
		base.OnLMAwake();
		numberTextBox.OnLMAwake();
		damageLevelTextBox.OnLMAwake();
		actorName.OnLMAwake();
	}

	public override void SetActor(Actor actor)
	{
		displayedActor = actor;
		UpdateDamageStatus();
		// Starts hidden; UpdateUI reveals it.
		Show(show: false);
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		numberTextBox = null;
		damageLevelTextBox = null;
	}

	private void UpdateDamageStatus()
	{
		if (displayedActor.TryGetAttribute<AtHP>(out var att))
		{
			numberTextBox.DisplayString.Value0 = att.HP.ToString();
			// The text key depends only on whether HP is above 1.
			int key = ((att.HP > 1) ? 2195 : 2196);
			damageLevelTextBox.DisplayString.ChangeKey(key);
		}
	}

	public override void UpdateUI(bool fullOpacity, int displayHp, Vector3Int selectedCoord)
	{
		bool hpChanged = false;
		// A pending HP change counts only when both states have an HP attribute.
		if (displayedActor.TryGetAttribute<AtHP>(out var activeHp) && displayedActor.TryGetAttribute<AtHP>(out var calcHp, State.Calc) && activeHp.HP != calcHp.HP)
		{
			hpChanged = true;
		}
		// A squared grid distance: the offset (1,1,0) gives 2 and stays in range, while (2,0,0)
		// gives 4 and is out of range.
		int distanceSqr = (selectedCoord - displayedActor.ActiveState.coord).sqrMagnitude;
		if (displayedActor.TryGetAbilityOfType<AbEnergonDeposit>(out var deposit, State.Active) && deposit.LinkedActor != null)
		{
			int linkedDistanceSqr = (selectedCoord - deposit.LinkedActor.ActiveState.coord).sqrMagnitude;
			// With a linked deposit, the nearer of the two actors decides visibility.
			distanceSqr = ((linkedDistanceSqr < distanceSqr) ? linkedDistanceSqr : distanceSqr);
		}
		// A pending HP change keeps the label visible even when the selection is far away.
		if (IsShown && distanceSqr > 2 && !hpChanged)
		{
			Show(show: false);
			Expanded = false;
		}
		else if ((!IsShown && distanceSqr <= 2) || hpChanged)
		{
			UpdateDamageStatus();
			ResetHeight();
			Show(show: true);
			Expanded = true;
		}
		else if (IsShown)
		{
			UpdateDamageStatus();
		}
	}
}
