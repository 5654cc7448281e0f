/*
 * Draws a small overlay centred at the top of the screen showing a tracked transform's X/Y/Z
 * position and yaw. It installs itself after the first scene load and checks again on every later
 * load, creating a persistent instance only if none is found. While no target is known, Update
 * searches for one every half second of unscaled time, and F4 toggles the display.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Garrovan.Game.Client.Input;

namespace Garrovan.Game.Client
{
    /// <summary>
    /// The high execution order makes Update run after scripts with the default order.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public sealed class PlayerCoordinatesPanel : MonoBehaviour {
        private const float PanelWidth=360f;
        private const float PanelHeight=42f;
        private const float TopMargin=10f;
        private const float ResolveInterval=.5f;

        [SerializeField]private Transform target;
        [SerializeField]private bool visible=true;
        [SerializeField]private Key toggleKey=Key.F4;
        private GUIStyle boxStyle;
        private GUIStyle textStyle;
        private float nextResolveAt;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install(){
            // Removing the handler before adding it prevents duplicate scene-load subscriptions.
            SceneManager.sceneLoaded-=HandleSceneLoaded;
            SceneManager.sceneLoaded+=HandleSceneLoaded;
            EnsureInstance();
        }

        private static void HandleSceneLoaded(Scene scene,LoadSceneMode mode){
            EnsureInstance();
        }

        private static void EnsureInstance(){
            // Returns early if any panel already exists, so repeated scene loads do not add
            // copies.
            if(FindAnyObjectByType<PlayerCoordinatesPanel>()!=null)return;
            GameObject owner=new GameObject("PlayerCoordinatesPanel");
            DontDestroyOnLoad(owner);
            owner.AddComponent<PlayerCoordinatesPanel>();
        }

        private void Update(){
            if(Keyboard.current!=null&&Keyboard.current[toggleKey].wasPressedThisFrame)
                visible=!visible;
            // Unscaled time keeps the retry running while the game is paused.
            if(target==null&&Time.unscaledTime>=nextResolveAt){
                nextResolveAt=Time.unscaledTime+ResolveInterval;
                ResolveTarget();
            }
        }

        private void ResolveTarget(){
            // The input bridge takes priority; the "Player" tag is only the fallback.
            LocalPlayerInputBridge bridge=FindAnyObjectByType<LocalPlayerInputBridge>();
            if(bridge!=null){
                target=bridge.transform;
                return;
            }
            GameObject player=GameObject.FindGameObjectWithTag("Player");
            if(player!=null)target=player.transform;
        }

        private void OnGUI(){
            if(!visible||target==null)return;
            EnsureStyles();
            Rect safe=Screen.safeArea;
            // Keeps the panel inside the safe area: a safe width of 300 gives a width of 280, and
            // left becomes safe.x + 10.
            float width=Mathf.Min(PanelWidth,safe.width-20f);
            float left=safe.x+(safe.width-width)*.5f;
            float top=safe.y+TopMargin;
            Rect panel=new Rect(left,top,width,PanelHeight);

            Vector3 p=target.position;
            float angle=NormalizeAngle(target.eulerAngles.y);
            string text=$"X: {p.x:F1}   Y: {p.y:F1}   Z: {p.z:F1}   Направление: {angle:F0}°";

            Color oldBackground=GUI.backgroundColor;
            GUI.backgroundColor=new Color(.04f,.08f,.14f,.88f);
            GUI.Box(panel,GUIContent.none,boxStyle);
            // Restores the previous background colour, so other OnGUI drawing is not tinted.
            GUI.backgroundColor=oldBackground;
            GUI.Label(panel,text,textStyle);
        }

        private void EnsureStyles(){
            if(boxStyle==null){
                // Styles are built lazily here because GUI.skin is only usable inside OnGUI.
                boxStyle=new GUIStyle(GUI.skin.box);
                boxStyle.normal.background=Texture2D.whiteTexture;
            }
            if(textStyle==null){
                textStyle=new GUIStyle(GUI.skin.label){
                    alignment=TextAnchor.MiddleCenter,
                    fontSize=17,
                    fontStyle=FontStyle.Bold,
                    normal={textColor=Color.white},
                    padding=new RectOffset(10,10,0,0)
                };
            }
        }

        private static float NormalizeAngle(float angle){
            // Maps the angle into 0–360: for example, -90 becomes 270 and 450 becomes 90.
            angle %= 360f;
            return angle<0f?angle+360f:angle;
        }
    }
}
