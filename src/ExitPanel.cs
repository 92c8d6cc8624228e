/*
 * Quits the application on confirm, or deactivates this panel's object on cancel.
 */
using UnityEngine;

public class ExitPanel : MonoBehaviour
{
    public void SureClick()
    {
        Application.Quit();
    }

    public void CancleClick()
    {
        gameObject.SetActive(false);
    }
}
