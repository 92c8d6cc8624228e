/// <summary>
/// A row that FastScroller makes from its scrollItemProto: SetData shows one dynamic item's data,
/// Hide takes the row out of view while it waits in the pool.
/// </summary>
public interface IScrollItem {
    void SetData(object data);
    void Hide();
}
