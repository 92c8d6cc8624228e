/*
 * Shows a short toast message. The first call builds an overlay canvas under this object, holding
 * a sliced-sprite box with a text child, and later calls reuse it. Each call restarts a
 * grow-then-shrink scale tween that deactivates the box when it ends. It also picks between
 * fitting the box to the text and a fixed 500 width, based on string length.
 */
using UnityEngine;
using DG.Tweening;
using UnityEngine.UI;

public class HintPanel : MonoSingleton<HintPanel>
{
	/// <summary>
	/// Stays null until the first Show. Its null check decides whether the hierarchy is built, and
	/// text, ImageTer and TextTer are assigned only in that same branch.
	/// </summary>
	GameObject ImageDotween;
	public void Show(string s)
	{
		if (ImageDotween == null)
		{
			GameObject Cansas = new GameObject("Cansas");
			Cansas.transform.parent = transform;
			Cansas.AddComponent<UnityEngine.Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
			// Sort order 20000 draws the toast above any canvas with a lower sortingOrder.
			Cansas.GetComponent<UnityEngine.Canvas>().sortingOrder = 20000;
			Cansas.AddComponent<UnityEngine.UI.CanvasScaler>().uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
			Cansas.GetComponent<UnityEngine.UI.CanvasScaler>().referenceResolution = new Vector2(640, 1136);

			ImageDotween = new GameObject("Image");
			// Padding is 10 on the left and right and 5 on the top and bottom. With the
			// PreferredSize fitter below, the box takes the text's size plus this padding.
			UnityEngine.UI.VerticalLayoutGroup vlg = ImageDotween.AddComponent<UnityEngine.UI.VerticalLayoutGroup>();
			vlg.padding.left = 10;
			vlg.padding.right = 10;
			vlg.padding.top = 5;
			vlg.padding.bottom = 5;
			ImageTer = ImageDotween.AddComponent<ContentSizeFitter>();
			ImageTer.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
			ImageTer.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
			Image image = ImageDotween.AddComponent<Image>();
			ImageDotween.transform.parent = Cansas.transform;
			ImageDotween.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
			image.color = new Color(0.3962264f, 0.25979f, 0.25979f);
			image.sprite = Resources.Load<Sprite>("out_ui_kuang");
			image.type = Image.Type.Sliced;

			GameObject go = new GameObject("Text");
			text = go.AddComponent<Text>();
			text.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
			text.fontSize = 30;
			text.alignment = TextAnchor.MiddleCenter;
			TextTer = go.AddComponent<ContentSizeFitter>();
			TextTer.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
			TextTer.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
			go.transform.parent = ImageDotween.transform;
			go.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
		}
		// Kills tweens still running on this transform. Without this, a quick second Show could
		// let the first call's OnComplete shrink or hide the new toast.
		ImageDotween.transform.DOKill();
		ImageDotween.SetActive(true);
		ImageDotween.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);

		// Scales from 0.5 up to 1 over 1 second with an overshoot, then back to 0.5 over 0.5
		// seconds, then deactivates. SetUpdate(true) runs both tweens on unscaled time, so they
		// still play while Time.timeScale is 0.
		ImageDotween.transform.DOScale(Vector3.one, 1).SetEase(Ease.OutBack).OnComplete(delegate()
		{
			ImageDotween.transform.DOScale(new Vector3(0.5f, 0.5f, 0.5f), 0.5f).SetEase(Ease.InQuad).OnComplete(delegate()
			{
				ImageDotween.SetActive(false);
			}).SetUpdate(true);
		}).SetUpdate(true);

		// An 18-character string turns off horizontal fitting and sets the box width to 500 while
		// keeping its current height. A 17-character string goes to the else branch and is sized
		// to its text.
		if (s.Length > 17)
		{
			ImageTer.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
			TextTer.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
			ImageDotween.GetComponent<RectTransform>().sizeDelta = new Vector2(500, ImageDotween.GetComponent<RectTransform>().sizeDelta.y);
		}
		else
		{
			// Fit modes persist between calls, so they are set back after a long message.
			ImageTer.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
			TextTer.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
		}

		text.text = s;
	}



	Text text;
	ContentSizeFitter ImageTer;
	ContentSizeFitter TextTer;
}
