/*
 * Applies a TextMeshPro font chosen by FontType on Awake, to this object's text component or, if
 * absent, its input field; fonts come from GameManager.Instance.
 */
using TMPro;
using UnityEngine;

public class FontAssigner : MonoBehaviour
{
	public enum EFontType { AverageSans, Arial, Norse, DidactGothic }
	public EFontType FontType;

	void Awake()
	{
		TextMeshProUGUI text = GetComponent<TextMeshProUGUI>();

		if (text != null)
			text.font = GetFontTMP(FontType);
		else
		{
			TMP_InputField input = GetComponent<TMP_InputField>();

			if (input != null)
				input.fontAsset = GetFontTMP(FontType);
		}
	}

	public static TMP_FontAsset GetFontTMP(EFontType type)
	{
		switch (type)
		{
			case EFontType.AverageSans:
				return GameManager.Instance.AverageSansTMP;

			case EFontType.DidactGothic:
				return GameManager.Instance.DidactGothicTMP;

			case EFontType.Norse:
				return GameManager.Instance.NorseFontTMP;

			// Arial and any unlisted value fall back to BackupFontsTMP.
			default:
				return GameManager.Instance.BackupFontsTMP;
		}
	}
}
