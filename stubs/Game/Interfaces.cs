// Stand-in for the host game's Hoverable and Interactable interfaces (global namespace): what the player looks at and uses.
public interface Hoverable
{
    string GetHoverText();

    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);

    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}
