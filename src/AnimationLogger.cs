/*
 * Counts, in memory, how often each animation clip plays for each actor's avatar name. LogAnim
 * adds to the count of a matching clip and name pair, or appends a new entry starting at 1.
 * OnLMAwake must run before other code reaches the shared Inst.
 */
using System.Collections.Generic;
using UnityEngine;

public class AnimationLogger : MonoBehaviour
{
    public static AnimationLogger Inst { get; private set; }

    string logFilePath = "";
    private static string logFolderPath = "Logs/Animation/";

    private List<LoggedAnim> loggedAnims = new List<LoggedAnim>();

    public class LoggedAnim
    {
        public AnimClip anim;
        public string actorName;
        public int count;
    }

    public void LogAnim(AnimClip anim, Actor actor)
    {
        // The name is the avatar's ToString with its first two characters dropped and cut before
        // the first '('; for example "xyHero (Avatar)" gives "Hero " with a trailing space.
        string actorName = actor.Avatar.ToString().Remove(0, 2).Split('(')[0];
        for (int i = 0; i < loggedAnims.Count; i++)
        {
            // This is a linear search, so each clip and name pair is kept only once.
            if (loggedAnims[i].anim == anim && loggedAnims[i].actorName == actorName)
            {
                loggedAnims[i].count++;
                return;
            }
        }

        LoggedAnim newLog = new LoggedAnim();
        newLog.anim = anim;
        newLog.actorName = actorName;
        newLog.count = 1;
        loggedAnims.Add(newLog);
    }

    void OnApplicationQuit()
    {
    }

    public void OnLMAwake()
    {
        Inst = this;
    }
}
