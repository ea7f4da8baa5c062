/*
 * Shows platform confirmation prompts one at a time through the global confirmation panel. Show
 * can be called from any thread: it enqueues the task under a lock and schedules StartRoutine on
 * the main thread, which starts ShowConfirmationRoutine unless it is already running. The routine
 * waits for the panel to be ready, then drains the queue, pausing gameplay around each dialog and
 * writing the answer back to its task.
 */
using System.Collections;
using System.Collections.Generic;
using CS.Platform.Systems.UI;

using UnityEngine;

public partial class CPM
{

   public class UIPopUpManager : IUIPopUpManager
   {
      /// <summary>
      /// Shared by calling threads and the coroutine, so every access takes its lock.
      /// </summary>
      private Queue<IDisplayTask> queuedTasks = new Queue<IDisplayTask>( 4 );

      private Routine showConfirmationRoutine = new Routine( true );

      public void Closed()
      {
      }

      public void Show( IDisplayTask taskResult )
      {
         lock ( queuedTasks )
         {
            queuedTasks.Enqueue( taskResult );
         }
         CS.Platform.Core.AddMainThreadAction( StartRoutine );
      }

      private void StartRoutine()
      {
         // A routine that is already running picks up new tasks itself, because it rechecks the
         // queue after each dialog.
         if ( !showConfirmationRoutine.IsRunning )
         {
            showConfirmationRoutine.Start( ShowConfirmationRoutine() );
         }
      }

      IEnumerator ShowConfirmationRoutine()
      {
         // Waits until LM exists, its panel is initialized and no scene transition is under way.
         while ( LM.Inst == null || !LM.Inst.GlobalConfirmationPanel.IsInitialized || LM.Inst.IsTransitioningScene )
         {
            yield return null;
         }

         while ( true )
         {
            IDisplayTask task;
            lock ( queuedTasks )
            {
               if ( queuedTasks.Count == 0 )
               {
                  break;
               }
               task = queuedTasks.Dequeue();
            }
            // A non-numeric message falls back to key -1, while "6802" becomes key 6802.
            int key = int.TryParse( task.Message, out int result ) ? result : -1;
            
            DisplayString header = new DisplayString( 1901 );
            DisplayString disp = new DisplayString(key);
            LM.Inst.GlobalConfirmationPanel.Show( true, false );
            bool pausedGame = false;
            // The game is paused only if a level is playing and not already paused, and pausedGame
            // ensures only that pause is undone.
            if ( GM.Inst != null && GM.Inst.IsPlayingLevel && !GM.Inst.IsPaused )
            {
               pausedGame = true;
               GM.Inst.TogglePaused();
            }
            yield return LM.Inst.GlobalConfirmationPanel.ShowConfirmationDialog(
               header,
               disp,
               true
            );
            LM.Inst.GlobalConfirmationPanel.Show( false, false );
            if ( pausedGame )
            {
               GM.Inst.TogglePaused();
            }
            // Result is written before Closed, so anything that sees Closed set also sees the
            // answer.
            task.Result = LM.Inst.GlobalConfirmationPanel.ConfirmationResult;
            task.Closed = true;
         }
      }
   }
}
