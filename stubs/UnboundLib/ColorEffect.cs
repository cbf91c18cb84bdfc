// Stand-in for ModdingUtils' ColorEffect: tints a player's body while it lives and puts back the colour it found when it goes.
using System.Collections.Generic;
using UnityEngine;

namespace ModdingUtils.MonoBehaviours
{
    public class ColorEffect : MonoBehaviour
    {
        public Color color = Color.clear;
        private readonly List<(ParticleSystem body, ParticleSystem.MinMaxGradient found)> tinted = new List<(ParticleSystem, ParticleSystem.MinMaxGradient)>();

        private void Start()
        {
            foreach (PlayerSkinParticle skin in GetComponentsInChildren<PlayerSkinParticle>(true))
            {
                ParticleSystem body = skin.GetComponent<ParticleSystem>();
                ParticleSystem.MainModule main = body.main;
                tinted.Add((body, main.startColor));
                main.startColor = color;
            }
        }

        // What Start found is put back, even when that was another effect's colour.
        private void OnDestroy()
        {
            foreach (var (body, found) in tinted)
            {
                ParticleSystem.MainModule main = body.main;
                main.startColor = found;
            }
        }
    }
}
