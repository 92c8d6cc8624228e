/// <summary>
/// Top-level state of the app. Slimer keeps the current and the previous one, so an activity that
/// ends (quest, create) can go back to where it was started from.
/// </summary>
public enum AppState {
	FirstRun,
	Fun,
	Selection,
	Create
}
