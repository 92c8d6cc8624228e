using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Events;

/// <summary>
/// Invokes the UnityEvent at the given list index, 0 by default. Indexes at or past the end of the
/// list do nothing.
/// </summary>
public class UnityEventCaller: MonoBehaviour 
{

	public List<UnityEvent> events = new List<UnityEvent>();

	public void CallUnityEvent(int index=0)
	{
		if (events.Count > index)
		{
			events[index].Invoke();
		}
	}
}
