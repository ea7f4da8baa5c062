/*
 * Fills an image and an optional label from an actor type or an ability, tinting the image with
 * the shared already-unlocked colour when the item counts as unlocked and leaving it white
 * otherwise.
 */
using Syvebex.Common;
using UnityEngine;
using UnityEngine.UI;

public class UIUnlockPanel : UIPanel
{
	public Image displayImage;
	public UILocalisedTMPTextBox displayText;

	public void SetActor(PoolableActorType actorType)
	{
		Sprite portrait = GM.Inst.GetPooledActorPortrait(actorType);
		bool isUnlocked = SLM.SaveDataGame.IsActorUnlocked(actorType);
		SetImageSprite(portrait, isUnlocked);

		if (displayText)
		{
			displayText.DisplayString = GM.Inst.GetPooledActorDisplayName(actorType);
		}
	}

	/// <summary>
	/// Outside arcade mode an ability that can be purchased is tinted as unlocked too; in arcade
	/// mode only IsUnlocked(true) decides.
	/// </summary>
	public void SetAbility(AbilityWrapper abilityWrapper, bool arcade = false)
	{
		SetImageSprite(abilityWrapper.Icon, (!arcade && abilityWrapper.IsPurchasable) || (abilityWrapper.IsUnlocked(arcade)));

		if (displayText)
		{
			displayText.DisplayString = abilityWrapper.displayName;
		}
	}

	private void SetImageSprite(Sprite sprite, bool isUnlocked)
	{
		displayImage.sprite = sprite;
		displayImage.color = isUnlocked ? CommonUI.Inst.AlreadyUnlockedColor : Color.white;
	}
}
