/*
 * Stand-in for DOTween (DG.Tweening): a move tween puts the transform at its target at once.
 */
using UnityEngine;

namespace DG.Tweening
{
    public enum Ease { Linear, InOutSine }

    public class Tweener
    {
        public Tweener SetEase(Ease ease) => this;
    }

    public static class ShortcutExtensions
    {
        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration)
        {
            target.position = endValue;
            return new Tweener();
        }
    }
}
