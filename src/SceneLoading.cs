/*
 * Moves HBD to Destination's position at constant speed over two seconds using a DOTween tween,
 * then sets Arrival so other code can poll it.
 */
using DG.Tweening;
using UnityEngine;

public class SceneLoading : MonoBehaviour {
    public Transform HBD;
    public Transform Destination;
    private Vector3 StartPoint;
    private Vector3 EndPoint;

    public bool Arrival { get; private set; }
    void Start() {
        StartPoint = HBD.position;
        EndPoint = Destination.position;
        HBD.DOMove(EndPoint, 2).SetEase(Ease.Linear).OnComplete(HbdArrival);
    }

    void HbdArrival() {
        Arrival = true;
    }

}
