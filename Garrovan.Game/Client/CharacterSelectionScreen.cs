/*
 * Builds and runs a persistent menu screen for choosing a character or creating one. It builds a
 * list page, a create page and a network log. Show wires the callbacks and the session port,
 * builds the UI, then loads the characters. From there, card clicks, the footer buttons and the
 * create form call back to the caller. A shared busy flag blocks input while a create or enter
 * request is outstanding. Only the create callbacks, a connection failure or a request rejection
 * clear that flag. OnDestroy detaches from the session events and releases the screen lease.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Alteren.Protocol;
using Garrovan.Game.Client.Session.Ports;
using Garrovan.Game.Client.Application.UI.Flow;
using Garrovan.Game.Localization;
using System.Collections;
using System;
using System.Collections.Generic;

namespace Garrovan.Game.Client
{
    public sealed class CharacterSelectionScreen : MonoBehaviour {
        /// <summary>
        /// Only the first six characters get a card; any later entries stay in the array without
        /// one.
        /// </summary>
        private const int MaxVisibleCharacters = 6;
        private CharacterSummary[] characters = Array.Empty<CharacterSummary>();
        /// <summary>
        /// Rolling buffer of the last five network status lines shown in the debug text.
        /// </summary>
        private readonly Queue<string> networkDebugLines=new Queue<string>();
        private RectTransform listRoot;
        private GameObject listPage;
        private GameObject createPage;
        private TMP_InputField nameInput;
        private TMP_Text statusText;
        private TMP_Text networkDebugText;
        private Button createCharacterButton;
        private Button enterButton;
        private Button cancelButton;
        private Button createSubmitButton;
        private Button createBackButton;
        private CharacterSummary selected;
        private Action<ulong> selectedCallback;
        private Action cancelledCallback;
        private Action<string,Action<CharacterSummary>,Action<string>> createCallback;
        /// <summary>
        /// True while a create or enter request is in flight; guards every user action and drives
        /// SetBusy's interactable states.
        /// </summary>
        private bool busy;
        private IClientSessionPort runtime;
        /// <summary>
        /// Lease from the screen host, held only when a host was given and disposed in OnDestroy.
        /// </summary>
        private IClientScreenLease screenLease;
        public static CharacterSelectionScreen Show(
            IClientScreenHost screenHost,
            IClientSessionPort clientSession,
            CharacterSummary[] characters,
            Action<ulong> selected,Action cancelled,Action<string,Action<CharacterSummary>,Action<string>> create){
            GameObject g=new GameObject("CharacterSelectionScreen");
            // The screen survives scene loads, so it lives until Close, cancel without a callback,
            // or another explicit destroy.
            DontDestroyOnLoad(g);
            CharacterSelectionScreen screen=g.AddComponent<CharacterSelectionScreen>();
            if(screenHost!=null)screen.screenLease=screenHost.AttachPrimary(ClientPrimaryScreenState.CharacterSelection,g);
            // The runtime must be assigned before Build, because Build subscribes to its events
            // and writes its first diagnostic line.
            screen.runtime=clientSession;
            screen.selectedCallback=selected;
            screen.cancelledCallback=cancelled;
            screen.createCallback=create;
            screen.Build();
            // SetCharacters needs the widgets Build created, so this order is fixed.
            screen.SetCharacters(characters);
            // With no characters the create form opens straight away instead of an empty list.
            if(screen.characters.Length==0)screen.ShowCreatePage();
            return screen;
        }

        public void SetCharacters(CharacterSummary[] value){
            // A null array becomes empty, so the rest of the screen can read characters.Length
            // without a null check.
            characters=value??Array.Empty<CharacterSummary>();
            selected=null;
            RebuildList();
            // Set after RebuildList, so this description replaces the "selected" line that
            // RebuildList writes when a first card is auto-selected.
            SetStatus(characters.Length==0?GameLocalization.Get("character.empty_description"):GameLocalization.Get("character.select_description"));
        }

        private void Build(){
            RuntimeMenuKit.CreateCanvas(gameObject,30000);
            RectTransform panel=RuntimeMenuKit.CreateModalRoot(transform,"CharacterMenuPanel",new Vector2(980f,720f));

            RectTransform column=RuntimeMenuKit.CreateContainer("MenuColumn",panel);
            RuntimeMenuKit.Stretch(column,0f,0f,0f,0f);
            RuntimeMenuKit.AddVerticalLayout(column.gameObject,14f,new RectOffset(42,42,30,30));

            TMP_Text title=RuntimeMenuKit.CreateText("Title",column,"character.select.title",36f,FontStyles.Bold,TextAlignmentOptions.Center);
            RuntimeMenuKit.Layout(title.gameObject,52f);
            statusText=RuntimeMenuKit.CreateText("Status",column,string.Empty,20f,FontStyles.Normal,TextAlignmentOptions.Center);
            statusText.color=RuntimeMenuKit.MutedText;
            RuntimeMenuKit.Layout(statusText.gameObject,42f);
            networkDebugText=RuntimeMenuKit.CreateText("NetworkDebug",column,string.Empty,15f,FontStyles.Normal,TextAlignmentOptions.Left);
            networkDebugText.color=new Color(.45f,.85f,1f,.95f);
            RuntimeMenuKit.Layout(networkDebugText.gameObject,96f);
            // Subscribed after networkDebugText exists, so the initial endpoint line has a place
            // to appear.
            SubscribeRuntimeDiagnostics();

            RectTransform pageHost=RuntimeMenuKit.CreateContainer("PageHost",column);
            RuntimeMenuKit.Layout(pageHost.gameObject,flexibleHeight:1f);

            listPage=BuildListPage(pageHost);
            createPage=BuildCreatePage(pageHost);
            // The list page is shown first; ShowCreatePage and ShowListPage swap the two pages.
            createPage.SetActive(false);

            RectTransform footer=RuntimeMenuKit.CreateContainer("Footer",column);
            RuntimeMenuKit.AddHorizontalLayout(footer.gameObject,16f);
            RuntimeMenuKit.Layout(footer.gameObject,60f);
            enterButton=RuntimeMenuKit.CreateButton("EnterButton",footer,"character.enter_world",OnEnterClicked,58f);
            // Stays disabled until a character is selected; SetBusy and RebuildList recompute it.
            enterButton.interactable=false;
            createCharacterButton=RuntimeMenuKit.CreateButton("CreateCharacterButton",footer,"character.create_character",ShowCreatePage,58f);
            cancelButton=RuntimeMenuKit.CreateButton("CancelButton",footer,"character.exit",OnCancelClicked,58f);
        }

        private GameObject BuildListPage(Transform parent){
            RectTransform page=RuntimeMenuKit.CreateContainer("CharacterListPage",parent);
            RuntimeMenuKit.Stretch(page,0f,0f,0f,0f);

            Image surface=RuntimeMenuKit.CreateImage("ListSurface",page,new Color(.025f,.045f,.075f,.55f));
            RuntimeMenuKit.Stretch(surface.rectTransform,0f,0f,0f,0f);

            RectTransform content=RuntimeMenuKit.CreateContainer("ListPadding",page);
            RuntimeMenuKit.Stretch(content,18f,18f,18f,18f);
            listRoot=RuntimeMenuKit.CreateContainer("CharacterList",content);
            RuntimeMenuKit.Stretch(listRoot,0f,0f,0f,0f);
            VerticalLayoutGroup layout=RuntimeMenuKit.AddVerticalLayout(listRoot.gameObject,12f);
            // Cards keep their own 92-unit height instead of stretching to fill the list.
            layout.childForceExpandHeight=false;
            return page.gameObject;
        }

        private GameObject BuildCreatePage(Transform parent){
            RectTransform page=RuntimeMenuKit.CreateContainer("CharacterCreatePage",parent);
            RuntimeMenuKit.Stretch(page,0f,0f,0f,0f);
            RectTransform form=RuntimeMenuKit.CreateContainer("CreateForm",page);
            form.anchorMin=new Vector2(.5f,.5f);
            form.anchorMax=new Vector2(.5f,.5f);
            form.pivot=new Vector2(.5f,.5f);
            form.sizeDelta=new Vector2(620f,380f);
            RuntimeMenuKit.AddVerticalLayout(form.gameObject,14f,new RectOffset(20,20,10,10));
            // RuntimeResponsivePanel is configured with the 620×380 size and a 420×360 smaller
            // size.
            form.gameObject.AddComponent<RuntimeResponsivePanel>().Configure(new Vector2(620f,380f),new Vector2(420f,360f),32f);

            TMP_Text heading=RuntimeMenuKit.CreateText("CreateHeading",form,"character.create.title",28f,FontStyles.Bold,TextAlignmentOptions.Center);
            RuntimeMenuKit.Layout(heading.gameObject,48f);
            RuntimeMenuKit.Layout(RuntimeMenuKit.CreateText("NameLabel",form,"character.name",20f,FontStyles.Normal,TextAlignmentOptions.Left).gameObject,30f);
            nameInput=RuntimeMenuKit.CreateInput("CharacterName",form,GameLocalization.Get("character.name_hint"),62f);
            // Matches the 24-character upper bound that SubmitCreate checks after trimming.
            nameInput.characterLimit=24;
            // Pressing Enter in the field submits the form, the same as the Create button.
            nameInput.onSubmit.AddListener(_ => SubmitCreate());
            TMP_Text appearanceInfo=RuntimeMenuKit.CreateText("AppearanceInfo",form,GameLocalization.Get("character.appearance_basic"),18f,FontStyles.Normal,TextAlignmentOptions.Center);
            appearanceInfo.color=new Color(.65f,.75f,.85f,1f);
            RuntimeMenuKit.Layout(appearanceInfo.gameObject,62f);

            RectTransform actions=RuntimeMenuKit.CreateContainer("CreateActions",form);
            RuntimeMenuKit.AddHorizontalLayout(actions.gameObject,14f);
            RuntimeMenuKit.Layout(actions.gameObject,58f);
            createSubmitButton=RuntimeMenuKit.CreateButton("SubmitCreate",actions,"common.create",SubmitCreate,58f);
            createBackButton=RuntimeMenuKit.CreateButton("BackToList",actions,"common.back",ShowListPage,58f);
            return page.gameObject;
        }

        private void RebuildList(){
            // Guards calls made before Build has created the list.
            if(listRoot==null)return;
            // Destroy is deferred to the end of the frame, so the old cards stay children of
            // listRoot until then.
            for(int i=listRoot.childCount-1;i>=0;i--)Destroy(listRoot.GetChild(i).gameObject);
            int visibleCount=Mathf.Min(characters.Length,MaxVisibleCharacters);
            for(int i=0;i<visibleCount;i++){
                CharacterSummary character=characters[i];
                CreateCharacterCard(character);
                // With no current selection, the first card becomes selected, so a non-empty list
                // always opens with a choice.
                if(i==0&&selected==null)selected=character;
            }

            if(selected!=null){
                ApplySelectionVisuals();
                SetStatus(GameLocalization.Format("character.selected",selected.Name));
            }
            // Enter is only usable with a selection and no pending request.
            enterButton.interactable=selected!=null&&!busy;
        }

        private void Select(CharacterSummary character){
            // Clicks are ignored while a request is pending, so the chosen character cannot change
            // under an in-flight request.
            if(busy)return;
            selected=character;
            enterButton.interactable=true;
            SetStatus(GameLocalization.Format("character.selected",character.Name));
            ApplySelectionVisuals();
        }

        private Button CreateCharacterCard(CharacterSummary character){
            // The "Character_" + id object name is the key ApplySelectionVisuals matches against,
            // so the two must stay in step.
            Image image=RuntimeMenuKit.CreateImage("Character_"+character.CharacterId,listRoot,RuntimeMenuKit.Button);
            Button button=image.gameObject.AddComponent<Button>();
            button.onClick.AddListener(()=>Select(character));
            RuntimeMenuKit.Layout(image.gameObject,92f);

            HorizontalLayoutGroup layout=RuntimeMenuKit.AddHorizontalLayout(image.gameObject,16f,new RectOffset(18,18,10,10));
            layout.childForceExpandWidth=false;
            layout.childForceExpandHeight=true;

            Image badge=RuntimeMenuKit.CreateImage("CharacterBadge",image.transform,new Color(.12f,.34f,.58f,.9f));
            RuntimeMenuKit.Layout(badge.gameObject,preferredWidth:68f);
            // Shows the first letter upper-cased, or "?" for a blank name; for example, a name of
            // "mira" gives "M".
            TMP_Text initial=RuntimeMenuKit.CreateText("Initial",badge.transform,string.IsNullOrWhiteSpace(character.Name)?"?":character.Name.Substring(0,1).ToUpperInvariant(),30f,FontStyles.Bold,TextAlignmentOptions.Center);
            RuntimeMenuKit.Stretch(initial.rectTransform,0f,0f,0f,0f);

            RectTransform info=RuntimeMenuKit.CreateContainer("CharacterInfo",image.transform);
            RuntimeMenuKit.Layout(info.gameObject,flexibleWidth:1f);
            RuntimeMenuKit.AddVerticalLayout(info.gameObject,2f);
            TMP_Text name=RuntimeMenuKit.CreateText("Name",info,character.Name,24f,FontStyles.Bold,TextAlignmentOptions.Left);
            RuntimeMenuKit.Layout(name.gameObject,34f);
            TMP_Text details=RuntimeMenuKit.CreateText("Details",info,$"Уровень {character.Level} · раса {character.RaceId} · класс {character.ClassId}",16f,FontStyles.Normal,TextAlignmentOptions.Left);
            details.color=RuntimeMenuKit.MutedText;
            RuntimeMenuKit.Layout(details.gameObject,30f);

            TMP_Text arrow=RuntimeMenuKit.CreateText("Arrow",image.transform,"›",34f,FontStyles.Bold,TextAlignmentOptions.Center);
            arrow.color=RuntimeMenuKit.MutedText;
            RuntimeMenuKit.Layout(arrow.gameObject,preferredWidth:34f);
            return button;
        }

        private void ApplySelectionVisuals(){
            // Walks every card under listRoot, including ones queued for destruction this frame,
            // and recolours each by name match.
            foreach(Transform child in listRoot){
                Image image=child.GetComponent<Image>();
                bool isSelected=selected!=null&&child.name=="Character_"+selected.CharacterId;
                if(image!=null)image.color=isSelected?RuntimeMenuKit.ButtonSelected:RuntimeMenuKit.Button;
                Transform badgeTransform=child.Find("CharacterBadge");
                if(badgeTransform!=null&&badgeTransform.TryGetComponent(out Image badge)){
                    // These two colours must match the badge colour set in CreateCharacterCard for
                    // the unselected state.
                    badge.color=isSelected?new Color(.28f,.68f,1f,1f):new Color(.12f,.34f,.58f,.9f);
                }
            }
        }

        private void ShowCreatePage(){
            if(busy)return;
            listPage.SetActive(false);
            createPage.SetActive(true);
            // The footer Enter and Create buttons are hidden while the form is open; ShowListPage
            // restores them.
            enterButton.gameObject.SetActive(false);
            createCharacterButton.gameObject.SetActive(false);
            SetStatus(GameLocalization.Get("character.enter_name"));
            // Clears the field without firing change listeners.
            nameInput.SetTextWithoutNotify(string.Empty);
            // Focus is deferred one frame so the input field runs Select and activation only after
            // the page activated above is live.
            StartCoroutine(FocusNextFrame(nameInput));
        }

        private void ShowListPage(){
            // Back is ignored while a create request runs, so the form stays visible until the
            // result arrives.
            if(busy)return;
            createPage.SetActive(false);
            listPage.SetActive(true);
            enterButton.gameObject.SetActive(true);
            createCharacterButton.gameObject.SetActive(true);
            SetStatus(characters.Length==0?GameLocalization.Get("character.empty"):GameLocalization.Get("character.select_description"));
        }

        private void SubmitCreate(){
            if(busy)return;
            // Trimmed before the length check: "  Al  " becomes "Al", whose length 2 falls below
            // the minimum of 3 and is rejected.
            string name=nameInput.text.Trim();
            if(name.Length<3||name.Length>24){
                SetStatus(GameLocalization.Get("character.name_invalid"),true);
                return;
            }
            if(createCallback==null){
                SetStatus(GameLocalization.Get("character.creation_unavailable"),true);
                return;
            }

            // Locks the whole screen until one of the two result callbacks runs.
            SetBusy(true);
            SetStatus(GameLocalization.Get("character.creating"));
            createCallback(name,created=>{
                // Busy must clear first, because ShowListPage and Select both return early while
                // busy.
                SetBusy(false);
                List<CharacterSummary> next=new List<CharacterSummary>(characters){created};
                // Rebuilding resets the selection to the first card, so Select below then moves it
                // to the new character. If six or more already exist, the new one gets no card,
                // but Select still makes it the entry target.
                SetCharacters(next.ToArray());
                ShowListPage();
                Select(created);
            },error=>{
                SetBusy(false);
                // A blank error message falls back to the localized failure text.
                SetStatus(string.IsNullOrWhiteSpace(error)?GameLocalization.Get("character.creation_failed"):error,true);
            });
        }

        private void OnEnterClicked(){
            if(busy||selected==null)return;
            // Busy stays set after the call; only a connection failure, a rejection or closing the
            // screen ends this state here.
            SetBusy(true);
            SetStatus(GameLocalization.Get("character.entering_world"));
            // Passes only the selected character's id to the caller.
            selectedCallback?.Invoke(selected.CharacterId);
        }

        private void OnCancelClicked(){
            if(busy)return;
            if(cancelledCallback!=null){
                // When a cancel callback exists, closing the screen is left to the caller.
                cancelledCallback();
                return;
            }
            Destroy(gameObject);
        }

        private void SubscribeRuntimeDiagnostics(){
            if(runtime==null)return;
            // Removing each handler before adding it keeps a repeat call from subscribing twice.
            runtime.StatusChanged-=OnNetworkStatusChanged;
            runtime.StatusChanged+=OnNetworkStatusChanged;
            runtime.ConnectionFailed-=OnNetworkFailed;
            runtime.ConnectionFailed+=OnNetworkFailed;
            runtime.RequestRejected-=OnRequestRejected;
            runtime.RequestRejected+=OnRequestRejected;
            OnNetworkStatusChanged("LIOR auth: "+runtime.AuthEndpoint+"; stage="+runtime.NetworkStage);
        }

        private void OnNetworkStatusChanged(string message){
            // `this==null` uses Unity's destroyed-object check, so events that arrive after
            // destruction, or while the screen is inactive, are dropped.
            if(this==null||!isActiveAndEnabled||string.IsNullOrWhiteSpace(message))return;
            while(networkDebugLines.Count>=5)networkDebugLines.Dequeue();
            networkDebugLines.Enqueue(message.Trim());
            if(networkDebugText!=null)networkDebugText.text=string.Join("\n",networkDebugLines);
        }

        private void OnNetworkFailed(string message){
            if(this==null||!isActiveAndEnabled)return;
            // Ends any pending create or enter request, so the user can try again.
            SetBusy(false);
            SetStatus(string.IsNullOrWhiteSpace(message)?"Network operation failed.":message,true);
            OnNetworkStatusChanged("ERROR: "+message);
        }

        private void OnRequestRejected(AlterenRejection rejection){
            if(this==null||!isActiveAndEnabled)return;
            SetBusy(false);
            // Builds the message from the rejection's Kind and Code.
            string text="Request rejected: "+rejection.Kind+": "+rejection.Code;
            SetStatus(text,true);
            OnNetworkStatusChanged("ERROR: "+text);
        }

        private void OnDestroy(){
            // Unsubscribing stops the session from calling back into a destroyed screen.
            if(runtime!=null){
                runtime.StatusChanged-=OnNetworkStatusChanged;
                runtime.ConnectionFailed-=OnNetworkFailed;
                runtime.RequestRejected-=OnRequestRejected;
            }
            screenLease?.Dispose();
            screenLease=null;
        }

        public void Close(){ Destroy(gameObject); }

        private void SetBusy(bool value){
            busy=value;
            // Enter is re-enabled only if a character is still selected.
            enterButton.interactable=!value&&selected!=null;
            createCharacterButton.interactable=!value;
            cancelButton.interactable=!value;
            nameInput.interactable=!value;
            createSubmitButton.interactable=!value;
            createBackButton.interactable=!value;
        }

        private void SetStatus(string message,bool error=false){
            // Messages sent before Build has run are ignored.
            if(statusText==null)return;
            statusText.text=message??string.Empty;
            statusText.color=error?RuntimeMenuKit.ErrorText:RuntimeMenuKit.MutedText;
        }

        /// <summary>
        /// Yields one frame, then selects and activates the field.
        /// </summary>
        private static IEnumerator FocusNextFrame(TMP_InputField input){
            yield return null;
            input.Select();
            input.ActivateInputField();
        }
    }
}
