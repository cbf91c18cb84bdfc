// Stand-in for the WWC mod's badge that follows a player.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace WWC.UI
{
    /// <summary>A badge kept above a player.</summary>
    public class FollowPlayer : MonoBehaviour
    {
        public Player player { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update() => transform.position = player.transform.position + Vector3.up * 3f;
    }
}
