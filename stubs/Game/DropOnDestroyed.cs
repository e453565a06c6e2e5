// Stand-in for the host game's DropOnDestroyed (global namespace): the items an object leaves when it breaks.
using UnityEngine;

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public float m_spawnYOffset = 0.5f;

    // Drops the table's items around the object.
    public void OnDestroyed()
    {
        Vector3 position = transform.position + Vector3.up * m_spawnYOffset;
        foreach (GameObject item in m_dropWhenDestroyed.GetDropList())
        {
            Vector2 spread = Random.insideUnitCircle * 0.5f;
            Object.Instantiate(item, position + new Vector3(spread.x, 0f, spread.y), Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
        }
    }
}
