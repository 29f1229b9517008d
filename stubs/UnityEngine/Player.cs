// A stand-in for Unity, not the engine: the player loop that Unity runs the scripts from, one
// frame a call, with one physics step a frame.
using System.Collections.Generic;
using UnityEngine;

namespace StandIn
{
    public static class Player
    {
        public static void Frame()
        {
            float step = Time.fixedDeltaTime;
            Time.deltaTime = step;
            foreach (MonoBehaviour script in Running())
            {
                if (script.started || !script.onEnabled) continue;
                script.started = true;
                World.Send(script, "Start");
            }
            Send("FixedUpdate");
            Physics2D.Simulate(step);
            foreach (ParticleSystem particles in World.All<ParticleSystem>()) particles.Step(step);
            Send("Update");
            Send("LateUpdate");
            Object[] doomed = World.doomed.ToArray();
            World.doomed.Clear();
            foreach (Object obj in doomed) World.DestroyNow(obj);
            Time.time += step;
        }

        // Destroys every object and starts time again, for an empty world.
        public static void Clear()
        {
            foreach (GameObject obj in World.objects.ToArray()) World.DestroyNow(obj);
            World.doomed.Clear();
            Physics2D.Reset();
            Random.Reset();
            Time.time = 0f;
            Application.isPlaying = true;
            QualitySettings.activeColorSpace = ColorSpace.Gamma;
        }

        private static List<MonoBehaviour> Running() => World.All<MonoBehaviour>().FindAll(script => script.onEnabled);

        private static void Send(string message)
        {
            foreach (MonoBehaviour script in Running())
            {
                if (script.onEnabled) World.Send(script, message);
            }
        }
    }
}
