/*
 * Brings up the Steam-backed platform layer and keeps it running while this object lives.
 * OnLMAwake registers the singleton, starts asynchronous core initialization through SetupSteam,
 * and hooks StartGame onto that same task. Once initialization succeeds, SetupSteam's callback
 * installs storage, users, progression addons, the pop-up manager and localisation into the shared
 * platform statics. Update pumps the core each frame, and OnDestroy tears it down only when this
 * instance's core is the main one.
 */
using System.Threading;
using CS.Platform;
using CS.Platform.Systems;
using CS.Platform.Systems.Progression;
using CS.Platform.Systems.Storage;
using CS.Platform.Systems.User;
using CS.Platform.Utils;
using UnityEngine;
using UnityEngine.Events;

using CoreSystem = CS.Platform.Core;
using StorageManager = CS.Platform.Storage;
using Debug = UnityEngine.Debug;

public partial class CPM : MonoBehaviour
{
   private const ulong SteamAppId = 0;

   /// <summary>
   /// Set once StartGame has run, whether initialization succeeded or failed, so it marks that the
   /// attempt finished rather than that it worked.
   /// </summary>
   private bool initialized;
   private IPlatformCore _core;
   [SerializeField]
   private ScriptableAchievementLinker _achieveLinker;
   [SerializeField]
   private CS.Platform.Systems.Progression.AchievementInformation _achieveInfo;
   [SerializeField]
   private StatisticInformation _statisticInfo;
   [SerializeField]
   private UnityEvent _onFail;
   [SerializeField]
   private UnityEvent _onComplete;

   /// <summary>
   /// Captured in OnLMAwake so CheckError can tell whether a log call arrives on the Unity main
   /// thread.
   /// </summary>
   private Thread _mainThread;

   public static CPM Inst { get; private set; }

   public bool IsInitialized
   {
      get { return initialized; }
   }

   public static IPlatformCore Core {
      // Throws if read before OnLMAwake has assigned Inst.
      get { return Inst._core; }
   }

   public void OnLMAwake()
   {
      Inst = this;
      DontDestroyOnLoad( gameObject );
      // Fresh events replace the serialized ones, so OnComplete and OnFail are their only
      // listeners.
      _onComplete = new UnityEvent();
      _onFail = new UnityEvent();
      _onComplete.AddListener( OnComplete );
      _onFail.AddListener( OnFail );
      _mainThread = Thread.CurrentThread;
      CS.Platform.Utils.Debug.ActiveLevel = CS.Platform.Utils.Debug.Level.NONE;
      _core = SetupSteam( out var task );
      // StartGame is added after SetupSteam has already subscribed its own completion handler to
      // this task.
      task.OnComplete += StartGame;
   }

   void OnComplete()
   {
      Util.ConditionalDebugLog( "CPM completed" );
   }
   
   void OnFail()
   {
      Util.ConditionalDebugLog( "CPM Failed" );
   }

   IPlatformCore SetupSteam( out TaskResult<bool> task )
   {
      // Saves go in the folder that holds the data folder, with either separator accepted:
      // "C:/Game/Game_Data" has no backslash, so the last '/' at index 7 gives "C:/Game/" and
      // saves land in "C:/Game/Saves/". A path with no separator, or one only at index 0, is used
      // unchanged.
      string directory = Application.dataPath;
      int slashInd = directory.LastIndexOf( @"\" );
      if ( slashInd < 0 )
      {
         slashInd = directory.LastIndexOf( @"/" );
      }

      if ( slashInd > 0 )
      {
         directory = directory.Substring( 0, slashInd + 1 );
      }
      CS.Platform.Steam.Core core = new CS.Platform.Steam.Core(SteamAppId);
      task = CoreSystem.Initialize(core, null, System.Threading.ThreadPriority.BelowNormal);
      task.OnComplete += x =>
      {
         if ( x.IsFail )
         {
            // On failure none of the services below are installed, but StartGame still runs and
            // fires the fail event.
            Debug.LogError( "Failed to initialise Steam" );
            Application.Quit();
            return;
         }
         
         // Only a successful core becomes MainCore, which is what OnDestroy checks before
         // terminating.
         CoreSystem.MainCore = core;
         StorageManager.StorageBase = new SystemStorage( directory + "Saves/" );
         StorageManager.StorageCloud = new CS.Platform.Steam.Storage();
         CS.Platform.Users.UserManager = new CS.Platform.Steam.Users( 8 );
         CS.Platform.Progression.ProgressionManager =
            new MultiUserProgression();
         CoreSystem.AddAddon( new CS.Platform.Steam.ProgressionAddonHook(_achieveInfo.SteamDictionary, _statisticInfo.SteamDictionary) );
         CoreSystem.AddAddon( new ProgressionLinkAddon( _achieveLinker.Link ) );
         CS.Platform.UI.PopUpUI = new UIPopUpManager();
         Localisation.LocaliseLogic += LocaliseLogic;
      };
      return core;
   }

   private string LocaliseLogic( string arg1, int arg2, object[] arg3 )
   {
      // Maps storage prompt keys to digit strings, the form UIPopUpManager reads back with
      // int.TryParse; any other key yields "-1".
      switch (arg1)
      {
         case "STORAGE_LOAD_CONTINUEWITHOUT" :
            return @"6802";
         case "STORAGE_LOAD_CORRUPTRETRY":
            return @"6800";
         case "STORAGE_LOAD_RETRY":
            return @"6801";
         case "STORAGE_SAVE_CANCEL":
            return @"6804";
         case "STORAGE_SAVE_CORRUPTDELETERETRY":
            return @"6805";
         case "STORAGE_SAVE_RETRY":
            return @"6803";
      }

      return @"-1";
   }

   void StartGame(TaskResult<bool> result)
   {
      // Both the task's boolean result and its success flag must be true for the complete event to
      // fire.
      if ( result.Result && result.IsSuccessful )
      {
         _onComplete?.Invoke();
      }
      else
      {
         _onFail?.Invoke();
      }
      initialized = true;
   }

   void CheckError( CS.Platform.Utils.Debug.Level arg1, string arg2 )
   {
      // Logs raised on other threads are queued with AddMainThreadAction and written later from
      // the main thread.
      if ( Thread.CurrentThread == _mainThread )
      {
         WriteError( arg1, arg2 );
      }
      else
      {
         CoreSystem.AddMainThreadAction( () => WriteError( arg1, arg2 ) );
      }
   }

   static void WriteError( CS.Platform.Utils.Debug.Level arg1, string arg2 )
   {
      // ERROR and CRITICAL go to LogError, WARN to LogWarning, and every other level to Log.
      if ( arg1 == CS.Platform.Utils.Debug.Level.ERROR || arg1 == CS.Platform.Utils.Debug.Level.CRITICAL )
      {
         Debug.LogError( arg2 );
      }
      else if ( arg1 == CS.Platform.Utils.Debug.Level.WARN ) 
      {
         Debug.LogWarning( arg2 );
      }
      else
      {
         Debug.Log( arg2 );
      }
   }

   void OnDestroy()
   {
      // Keeps an instance with no core, or whose core never became MainCore, from tearing down
      // shared platform state.
      if ( _core == CoreSystem.MainCore && _core != null )
      {
         // The storage thread is aborted before the core terminates, and CheckError is then
         // removed from the platform log event.
         StorageManager.AbortThread( false );
         CoreSystem.Terminate(_core);
         CS.Platform.Utils.Debug.OnLog -= CheckError;
         Util.ConditionalDebugLog( "Terminated CSPlatform core" );
      }
   }

   void Update()
   {
      // Advances the platform core once per frame.
      CoreSystem.Update();
   }
}
