// Stand-in for the game's interaction plumbing: the Interactor on a body, what it can interact with
// (IInteractable) and whether that is possible now (Interactability).
using UnityEngine;

namespace RoR2
{
    public enum Interactability
    {
        Disabled = 0,
        ConditionsNotMet = 1,
        Available = 2,
    }

    public interface IInteractable
    {
        string GetContextString(Interactor activator);

        Interactability GetInteractability(Interactor activator);

        void OnInteractionBegin(Interactor activator);
    }

    public class Interactor : MonoBehaviour
    {
        /// <summary>Interacts with the first interactable on the object if it is available to this interactor.</summary>
        public void AttemptInteraction(GameObject interactableObject)
        {
            IInteractable interactable = interactableObject ? interactableObject.GetComponent<IInteractable>() : null;
            if (interactable != null && interactable.GetInteractability(this) == Interactability.Available)
            {
                interactable.OnInteractionBegin(this);
            }
        }
    }
}
