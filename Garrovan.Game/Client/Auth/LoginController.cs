/*
 * Drives the login screen: it builds its UI in code, checks typed or registration credentials, and
 * hands them to the session port to connect and sign in. Awake builds the view and binds its
 * controls, and OnEnable attaches the handlers. Initialize then supplies the session,
 * configuration and screen host. Every attempt goes through BeginAuthentication, which locks the
 * UI until the session reports success or failure. The remember-login choice and the saved login
 * live in PlayerPrefs, which the toggle handler and the success path both write.
 */
using System;
using Garrovan.Game.Client.Session.Ports;
using Garrovan.Game.Client.Loading;
using Garrovan.Game.Client.Application.UI.Flow;
using Garrovan.Game.Client.Application.Composition;
using Garrovan.Game.Client.UI;
using Garrovan.Game.Localization;
using Garrovan.Game.UI.Navigation;
using Garrovan.Game.UI.Settings;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.EventSystems;
using TMPro;
using System.Text.RegularExpressions;

namespace Garrovan.Game.Client.Auth
{
    /// <summary>
    /// Экран входа: авторизация и сохранение данных входа.
    /// </summary>
    public sealed class LoginController : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs keys; the toggle handler and the success path write all three, and
        /// FillInitialCredentials reads them back.
        /// </summary>
        private const string SavedLoginKey = "garrovan.last_login";
        private const string RememberLoginKey = "garrovan.remember_login";
        private const string SavedPasswordKey = "garrovan.last_password";
        /// <summary>
        /// Accepts 3 to 32 characters: one leading letter or digit, then 2 to 31 letters, digits,
        /// dots, underscores or hyphens; "a.b" matches, while "ab" and ".abc" do not.
        /// </summary>
        private static readonly Regex RegistrationLoginPattern = new Regex(@"^[a-zA-Z0-9][a-zA-Z0-9._-]{2,31}$", RegexOptions.CultureInvariant);

        [Header("Interface")]
        [SerializeField] private TMP_InputField loginInput;
        [SerializeField] private TMP_InputField passwordInput;
        [SerializeField] private Button loginButton;
        [SerializeField] private Button registerButton;
        [SerializeField] private Button settingsButton;
        [SerializeField] private Button consoleButton;
        [SerializeField] private TMP_Text statusText;
        [SerializeField] private Toggle rememberLoginToggle;
        [SerializeField] private Button passwordVisibilityButton;

        [Header("Login behaviour")]
        [SerializeField] private bool rememberLastLogin = true;
        [SerializeField] private bool clearPasswordAfterFailedLogin;
        [SerializeField] private bool focusLoginFieldOnStart = true;

        [Header("Development credentials")]
        [SerializeField] private bool fillDevelopmentCredentials = true;
        [SerializeField] private string developmentLogin = "admin";
        [SerializeField] private string developmentPassword = "DEV_PASSWORD_PLACEHOLDER";

        /// <summary>
        /// Set when an attempt starts and cleared only on failure; while set, new attempts, the
        /// registration window and Escape handling are all ignored.
        /// </summary>
        private bool requestInProgress;
        /// <summary>
        /// Stops OnEnable from adding the listeners a second time and stops OnDisable from removing
        /// listeners that were never added.
        /// </summary>
        private bool eventsSubscribed;
        /// <summary>
        /// Records the login and password of the attempt in progress, written just before the
        /// session is called.
        /// </summary>
        private string activeCredentialLogin = string.Empty;
        private string activeCredentialPassword = string.Empty;
        private TMP_Text serverDebugText;
        private LoginScreenView runtimeView;
        private RegistrationScreenView registrationView;
        private SettingsMenuController settingsMenu;
        private IClientSessionPort session;
        private IClientConfigurationProvider configurationProvider;
        private IClientScreenHost screenHost;
        /// <summary>
        /// Returned by the screen host in Initialize and disposed in OnDestroy; the null check
        /// there means only one lease is ever taken.
        /// </summary>
        private IClientScreenLease screenLease;

        /// <summary>
        /// Supplies the runtime services. It attaches this object as the primary login screen once
        /// and refreshes the server line, so a missing configuration shows at once rather than on
        /// the first attempt.
        /// </summary>
        public void Initialize(IClientSessionPort clientSession, IClientConfigurationProvider clientConfiguration, IClientScreenHost clientScreenHost)
        {
            session = clientSession;
            configurationProvider = clientConfiguration;
            screenHost = clientScreenHost;
            if (screenLease == null && screenHost != null) screenLease = screenHost.AttachPrimary(ClientPrimaryScreenState.Login, gameObject);
            RefreshServerDebug();
        }


        private void Awake()
        {
            // The view must exist before validation, because the references being checked are
            // taken from it.
            EnsureRuntimeInterface();

            if (!ValidateReferences())
            {
                // Disabling in Awake keeps OnEnable and Start from running, so no handlers are
                // attached to a half-built screen.
                enabled = false;
                return;
            }

            ConfigureInterface();
            FillInitialCredentials();

            Debug.Log("LoginController initialized with runtime UI.", this);
        }

        private void Start()
        {
            if (runtimeView?.Root != null) runtimeView.Root.SetActive(true);
            RefreshServerDebug();

            // The cursor goes to the login field when it is blank, and to the password field when
            // a login was restored or prefilled.
            if (focusLoginFieldOnStart)
                FocusInput(string.IsNullOrWhiteSpace(loginInput.text) ? loginInput : passwordInput);
        }

        private void OnEnable()
        {
            SubscribeToEvents();

            Debug.Log("LoginController enabled; UI handlers attached.", this);
        }

        private void Update()
        {
            // Escape does nothing while a request runs, so the registration window cannot be
            // closed under an attempt in progress.
            if (requestInProgress)
                return;

            if (!EscapePressed())
                return;

            // Escape closes one layer per press: the settings menu first, and the registration
            // window only if settings was not open.
            if (settingsMenu != null && settingsMenu.IsVisible)
            {
                settingsMenu.Hide();
                return;
            }

            if (registrationView != null && registrationView.IsVisible)
                CloseRegistrationWindow();
        }

        /// <summary>
        /// Returns false when no keyboard is present, so Update is safe on devices without one.
        /// </summary>
        private static bool EscapePressed()
        {
            var keyboard = Keyboard.current;
            return keyboard != null && keyboard.escapeKey.wasPressedThisFrame;
        }

        private void OnDisable()
        {
            UnsubscribeFromEvents();
        }

        private void OnDestroy()
        {
            UnsubscribeFromEvents();
            // Tears down the views this controller built, the registration window before the main
            // view that parents it, then releases the screen lease.
            registrationView?.Destroy();
            registrationView = null;
            runtimeView?.Destroy();
            runtimeView = null;
            screenLease?.Dispose(); screenLease = null;
        }

        private void ConfigureInterface()
        {
            statusText.text = string.Empty;
            SetPasswordVisible(passwordInput, passwordVisibilityButton, false);
            // The stored choice, 1 or 0, takes priority; with nothing stored, rememberLastLogin
            // decides the default.
            rememberLoginToggle.isOn = PlayerPrefs.GetInt(RememberLoginKey, rememberLastLogin ? 1 : 0) == 1;
            EnsureServerDebugText();
        }

        private void SubscribeToEvents()
        {
            if (eventsSubscribed)
                return;

            // Without the core controls nothing is attached and the flag stays false, so a later
            // OnEnable tries again.
            if (loginButton == null ||
                registerButton == null ||
                loginInput == null ||
                passwordInput == null)
            {
                return;
            }

            // Each listener is removed before it is added, so the same handler is never bound
            // twice even if the flag and the actual bindings drift apart.
            loginButton.onClick.RemoveListener(OnLoginClicked);
            registerButton.onClick.RemoveListener(OnRegisterClicked);
            loginInput.onSubmit.RemoveListener(OnInputSubmitted);
            passwordInput.onSubmit.RemoveListener(OnInputSubmitted);
            passwordVisibilityButton.onClick.RemoveListener(ToggleLoginPasswordVisibility);
            rememberLoginToggle.onValueChanged.RemoveListener(OnRememberLoginChanged);
            // The settings and console buttons are optional, hence the null-conditional calls.
            settingsButton?.onClick.RemoveListener(OpenSettings);
            consoleButton?.onClick.RemoveListener(OpenDeveloperConsole);

            loginButton.onClick.AddListener(OnLoginClicked);
            registerButton.onClick.AddListener(OnRegisterClicked);
            loginInput.onSubmit.AddListener(OnInputSubmitted);
            passwordInput.onSubmit.AddListener(OnInputSubmitted);
            passwordVisibilityButton.onClick.AddListener(ToggleLoginPasswordVisibility);
            rememberLoginToggle.onValueChanged.AddListener(OnRememberLoginChanged);
            settingsButton?.onClick.AddListener(OpenSettings);
            consoleButton?.onClick.AddListener(OpenDeveloperConsole);

            // Set only after every listener is in place, so UnsubscribeFromEvents knows there is
            // something to remove.
            eventsSubscribed = true;
        }

        private void UnsubscribeFromEvents()
        {
            // Each control is checked for null on its own, because during destruction some of the
            // UI objects may already be gone.
            if (!eventsSubscribed)
                return;

            if (loginButton != null)
                loginButton.onClick.RemoveListener(OnLoginClicked);

            if (registerButton != null)
                registerButton.onClick.RemoveListener(OnRegisterClicked);

            if (settingsButton != null)
                settingsButton.onClick.RemoveListener(OpenSettings);

            if (loginInput != null)
                loginInput.onSubmit.RemoveListener(OnInputSubmitted);

            if (passwordInput != null)
                passwordInput.onSubmit.RemoveListener(OnInputSubmitted);

            if (passwordVisibilityButton != null)
                passwordVisibilityButton.onClick.RemoveListener(ToggleLoginPasswordVisibility);

            if (rememberLoginToggle != null)
                rememberLoginToggle.onValueChanged.RemoveListener(OnRememberLoginChanged);
            settingsButton?.onClick.RemoveListener(OpenSettings);
            consoleButton?.onClick.RemoveListener(OpenDeveloperConsole);

            eventsSubscribed = false;
        }

        private void FillInitialCredentials()
        {
            // Editor play mode or a development build both count, so release players never receive
            // the development credentials.
            var isDevelopmentBuild =
                UnityEngine.Application.isEditor ||
                Debug.isDebugBuild;

            if (fillDevelopmentCredentials && isDevelopmentBuild)
            {
                // SetTextWithoutNotify fills the fields without raising their change events.
                loginInput.SetTextWithoutNotify(developmentLogin);
                passwordInput.SetTextWithoutNotify(developmentPassword);
                return;
            }

            // With remembering off, both fields keep whatever the view started with.
            if (rememberLoginToggle == null || !rememberLoginToggle.isOn)
                return;

            var savedLogin = PlayerPrefs.GetString(SavedLoginKey, string.Empty);

            if (!string.IsNullOrWhiteSpace(savedLogin))
                loginInput.SetTextWithoutNotify(savedLogin);

            var savedPassword = PlayerPrefs.GetString(SavedPasswordKey, string.Empty);
            // A stored password is restored only if one exists; SaveSuccessfulCredentials deletes
            // that key, so this normally finds nothing.
            if (!string.IsNullOrEmpty(savedPassword)) passwordInput.SetTextWithoutNotify(savedPassword);
        }

        private bool ValidateReferences()
        {
            // Every reference is checked even after one fails, so a single run logs all the
            // missing ones.
            var isValid = true;

            if (loginInput == null)
            {
                Debug.LogError("LoginController: Login Input не назначен.", this);
                isValid = false;
            }

            if (passwordInput == null)
            {
                Debug.LogError("LoginController: Password Input не назначен.", this);
                isValid = false;
            }

            if (loginButton == null)
            {
                Debug.LogError("LoginController: Login Button не назначен.", this);
                isValid = false;
            }

            if (statusText == null)
            {
                Debug.LogError("LoginController: Status Text не назначен.", this);
                isValid = false;
            }

            return isValid;
        }

        private void OnInputSubmitted(string value)
        {
            Debug.Log("Login submitted from input field.", this);
            // Enter in either field starts an ordinary sign-in, the same as clicking the login
            // button.
            BeginAuthentication(registerFirst: false);
        }

        private void OnLoginClicked()
        {
            Debug.Log("Login button clicked.", this);
            BeginAuthentication(registerFirst: false);
        }

        private void OnRegisterClicked()
        {
            Debug.Log("Register button clicked; opening registration window.", this);
            OpenRegistrationWindow();
        }

        private void OpenRegistrationWindow()
        {
            if (requestInProgress)
                return;

            if (registrationView == null)
            {
                // Created once, under the login root, so its listeners are bound once and reused
                // by later openings.
                registrationView = new RegistrationScreenView(runtimeView.Root.transform);
                registrationView.SubmitButton.onClick.AddListener(OnRegistrationSubmitted);
                registrationView.CancelButton.onClick.AddListener(CloseRegistrationWindow);
                // Enter in the password moves the cursor to the confirmation field, and Enter in
                // the confirmation submits the form.
                registrationView.PasswordInput.onSubmit.AddListener(_ => FocusInput(registrationView.PasswordConfirmInput));
                registrationView.PasswordConfirmInput.onSubmit.AddListener(_ => OnRegistrationSubmitted());
                registrationView.PasswordVisibilityButton.onClick.AddListener(() => TogglePasswordVisibility(registrationView.PasswordInput, registrationView.PasswordVisibilityButton));
                registrationView.ConfirmVisibilityButton.onClick.AddListener(() => TogglePasswordVisibility(registrationView.PasswordConfirmInput, registrationView.ConfirmVisibilityButton));
            }

            // The trimmed text of the main login field carries over as the proposed account name;
            // both password fields start empty.
            var copiedLogin = loginInput.text.Trim();
            registrationView.SetCredentials(copiedLogin, string.Empty);
            registrationView.SetStatus(string.Empty);
            SetPasswordVisible(registrationView.PasswordInput, registrationView.PasswordVisibilityButton, false);
            SetPasswordVisible(registrationView.PasswordConfirmInput, registrationView.ConfirmVisibilityButton, false);
            registrationView.Show();
            // The main form is locked while the window is open, and CloseRegistrationWindow or a
            // failed attempt unlocks it.
            SetUiInteractable(false);
            FocusInput(registrationView.LoginInput);
        }

        private void CloseRegistrationWindow()
        {
            // The window cannot close during a request, since the failure path still writes its
            // status and restores its controls.
            if (requestInProgress)
                return;

            registrationView?.Hide();
            SetUiInteractable(true);
            FocusInput(loginInput);
        }

        private void OnRegistrationSubmitted()
        {
            if (requestInProgress || registrationView == null)
                return;

            // Only the login is trimmed; the passwords are compared exactly as typed, spaces
            // included.
            var login = registrationView.LoginInput.text.Trim();
            var password = registrationView.PasswordInput.text;
            var passwordConfirmation = registrationView.PasswordConfirmInput.text;

            if (!RegistrationLoginPattern.IsMatch(login))
            {
                registrationView.SetStatus(GameLocalization.Get("auth.registration.login_invalid"));
                FocusInput(registrationView.LoginInput);
                return;
            }

            // A password must be 8 to 128 characters long; with 7 characters it stops here.
            if (password.Length < 8 || password.Length > 128)
            {
                registrationView.SetStatus(GameLocalization.Get("auth.registration.password_invalid"));
                FocusInput(registrationView.PasswordInput);
                return;
            }


            // The comparison ignores case, so "Player1" with the password "player1" is rejected.
            if (string.Equals(login, password, StringComparison.OrdinalIgnoreCase))
            {
                registrationView.SetStatus(GameLocalization.Get("auth.registration.password_same"));
                FocusInput(registrationView.PasswordInput);
                return;
            }

            if (!string.Equals(password, passwordConfirmation, StringComparison.Ordinal))
            {
                registrationView.SetStatus(GameLocalization.Get("auth.registration.password_mismatch"));
                // After a mismatch only the confirmation is cleared, so the user retypes it
                // against the password still in place.
                registrationView.PasswordConfirmInput.SetTextWithoutNotify(string.Empty);
                FocusInput(registrationView.PasswordConfirmInput);
                return;
            }

            registrationView.SetStatus(GameLocalization.Get("auth.registration.in_progress"));
            // Registration runs on the shared path with registerFirst set, passing the checked
            // values rather than the main form fields.
            BeginAuthentication(registerFirst: true, login: login, password: password);
        }

        private void BeginAuthentication(bool registerFirst)
        {
            // A plain sign-in reads the main form: the login trimmed, the password as typed.
            BeginAuthentication(registerFirst, loginInput.text.Trim(), passwordInput.text);
        }

        private void BeginAuthentication(bool registerFirst, string login, string password)
        {
            if (requestInProgress)
                return;

            // A missing connection configuration stops the attempt before the input is checked, so
            // no request is sent without an endpoint.
            if (!RefreshServerDebug())
            {
                SetStatus(GameLocalization.Get("auth.settings_load_failed"));
                return;
            }

            if (string.IsNullOrWhiteSpace(login))
            {
                SetStatus(GameLocalization.Get("auth.enter_login"));
                FocusInput(loginInput);
                return;
            }

            // Logins over 64 characters are refused here, after trimming, before any network call.
            if (login.Length > 64)
            {
                SetStatus(GameLocalization.Get("auth.login_too_long"));
                FocusInput(loginInput);
                return;
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                SetStatus(GameLocalization.Get("auth.enter_password"));
                FocusInput(passwordInput);
                return;
            }
            var runtimeSession = session;

            if (runtimeSession == null)
            {
                Debug.LogError("Unable to create client session runtime.", this);
                SetStatus(GameLocalization.Get("auth.runtime_missing"));
                return;
            }

            ClientConnectionConfiguration connectionConfiguration = default;
            // The endpoint is pushed to the session before each attempt, so the gateway in the
            // current configuration is the one used.
            if (configurationProvider != null && configurationProvider.TryGetConnectionConfiguration(out connectionConfiguration))
            {
                runtimeSession.ConfigureAuthEndpoint(connectionConfiguration.GatewayHost, connectionConfiguration.GatewayPort);
            }

            Debug.Log($"Authentication starting. Register={registerFirst}; login={login}", this);

            activeCredentialLogin = login;
            activeCredentialPassword = password;
            // The flag and the locked UI are set before ConnectAndLogin, so a callback that runs
            // during the call finds a consistent state.
            requestInProgress = true;
            SetUiInteractable(false);
            registrationView?.SetInteractable(false);
            SetStatus(registerFirst ? GameLocalization.Get("auth.registration.in_progress") : GameLocalization.Get("auth.connecting"));
            // The loading screen shows the same text as the status line: registering or
            // connecting.
            GameLoadingScreen.ShowForAuthentication(registerFirst ? GameLocalization.Get("auth.registration.in_progress") : GameLocalization.Get("auth.connecting"));

            try
            {
                runtimeSession.ConnectAndLogin(
                    login,
                    password,
                    registerFirst,
                    () => OnAuthenticationSucceeded(login, password, registerFirst),
                    OnAuthenticationFailed);
            }
            catch (Exception exception)
            {
                // A synchronous throw from the session goes through the normal failure path, which
                // unlocks the UI and clears the request flag.
                OnAuthenticationFailed("Network start failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Hides the registration window, saves the credentials and shows the result. The request
        /// flag and locked controls are left as they are.
        /// </summary>
        private void OnAuthenticationSucceeded(string login, string password, bool registered)
        {
            // The callback can arrive after the object was destroyed; Unity's overloaded equality
            // makes a destroyed component compare equal to null.
            if (this == null)
                return;

            registrationView?.Hide();
            SaveSuccessfulCredentials(login, password);
            SetStatus(registered ? GameLocalization.Get("auth.account_created") : GameLocalization.Get("auth.signed_in"));
        }

        private void OnAuthenticationFailed(string message)
        {
            if (this == null)
                return;

            // A blank message from the session is replaced by the generic localized failure text.
            var text = string.IsNullOrWhiteSpace(message) ? GameLocalization.Get("auth.login_failed") : message;
            // The loading screen receives the failure and is hidden, and the same text appears in
            // the login status line.
            GameLoadingScreen.ReportStartupFailure(text);
            GameLoadingScreen.HideForCharacterSelection();
            SetStatus(text);

            if (clearPasswordAfterFailedLogin)
                passwordInput.SetTextWithoutNotify(string.Empty);

            requestInProgress = false;
            SetUiInteractable(true);

            // If registration was open, its form is re-enabled and shows the error too, and the
            // cursor goes to its password field instead of the main one.
            if (registrationView != null && registrationView.IsVisible)
            {
                registrationView.SetInteractable(true);
                registrationView.SetStatus(text);
                FocusInput(registrationView.PasswordInput);
                return;
            }

            FocusInput(passwordInput);
        }

        private void SaveSuccessfulCredentials(string login, string password)
        {
            // The toggle's state at success time is stored as the remember choice; a missing
            // toggle counts as off.
            bool saveCredentials = rememberLoginToggle != null && rememberLoginToggle.isOn;
            PlayerPrefs.SetInt(RememberLoginKey, saveCredentials ? 1 : 0);

            if (!saveCredentials)
            {
                // When remembering is off, both saved values are removed so that nothing is
                // restored on the next launch.
                PlayerPrefs.DeleteKey(SavedLoginKey);
                PlayerPrefs.DeleteKey(SavedPasswordKey);
                PlayerPrefs.Save();
                return;
            }

            // Only the login is remembered; the password is never kept in plain preferences, and
            // one saved there before is removed.
            PlayerPrefs.SetString(SavedLoginKey, login);
            PlayerPrefs.DeleteKey(SavedPasswordKey);
            PlayerPrefs.Save();
        }

        private void EnsureRuntimeInterface()
        {
            // Builds the view and the settings menu only once; the field assignments below run on
            // every call and always point at the same view's controls.
            if (runtimeView == null)
                runtimeView = new LoginScreenView(transform);

            if (settingsMenu == null)
                settingsMenu = new SettingsMenuController(runtimeView.Root.transform, () => { settingsMenu?.Hide(); });

            loginInput = runtimeView.LoginInput;
            passwordInput = runtimeView.PasswordInput;
            loginButton = runtimeView.LoginButton;
            registerButton = runtimeView.RegisterButton;
            settingsButton = runtimeView.SettingsButton;
            consoleButton = runtimeView.ConsoleButton;
            statusText = runtimeView.StatusText;
            rememberLoginToggle = runtimeView.RememberLoginToggle;
            passwordVisibilityButton = runtimeView.PasswordVisibilityButton;
            serverDebugText = runtimeView.ServerDebugText;
        }

        private void OpenDeveloperConsole()
        {
            settingsMenu?.Hide();
            // The settings menu is hidden before the console screen opens.
            UiScreenRouter.Open("game.console");
        }

        private void OpenSettings()
        {
            EnsureRuntimeInterface();
            settingsMenu?.Show();
        }

        private void EnsureServerDebugText()
        {
            // The server debug text comes from the runtime view, so making sure the view exists is
            // enough.
            EnsureRuntimeInterface();
        }

        private bool RefreshServerDebug()
        {
            EnsureServerDebugText();

            ClientConnectionConfiguration configuration = default;
            // With no provider, or no configuration it can supply, the line shows the error state
            // and the caller gets false, which blocks authentication.
            if (configurationProvider == null || !configurationProvider.TryGetConnectionConfiguration(out configuration))
            {
                serverDebugText.text = "СЕРВЕР: настройки клиента не созданы";
                serverDebugText.color = new Color(1f, 0.36f, 0.32f, 1f);
                Debug.LogError("Login screen: client configuration provider is unavailable.", this);
                return false;
            }

            // The configuration is applied each time the line refreshes, so every successful check
            // also reapplies it.
            configurationProvider.ApplyConnectionConfiguration();
            serverDebugText.text =
                $"LIOR auth: {configuration.GatewayHost}:{configuration.GatewayPort}\n" +
                "LIOR zone: назначается сервером после входа в мир\n" +
                "КОНФИГ: встроенный в клиент";
            serverDebugText.color = new Color(0.38f, 0.9f, 0.62f, 1f);
            Debug.Log(
                $"Login screen endpoints: LIOR={configuration.GatewayHost}:{configuration.GatewayPort}; zone=from_auth_admission; HTTP={configuration.GatewayHttpBaseUrl}; Config=built-in",
                this);
            return true;
        }

        private void SetUiInteractable(bool value)
        {
            // The settings and console buttons are not in this set, so they stay usable during a
            // request or while registration is open.
            loginInput.interactable = value;
            passwordInput.interactable = value;
            loginButton.interactable = value;
            registerButton.interactable = value;
            rememberLoginToggle.interactable = value;
            passwordVisibilityButton.interactable = value;
        }

        /// <summary>
        /// Lets other components write to the status line through the same logging path.
        /// </summary>
        public void ShowStatus(string value) => SetStatus(value);

        private void SetStatus(string value)
        {
            // A null status is shown as an empty string.
            var resolvedValue = value ?? string.Empty;
            statusText.text = resolvedValue;
            Debug.Log("Login status: " + resolvedValue, this);
        }

        private void ToggleLoginPasswordVisibility()
        {
            TogglePasswordVisibility(passwordInput, passwordVisibilityButton);
        }

        private void OnRememberLoginChanged(bool value)
        {
            // The choice is stored as soon as the toggle changes; turning it off also removes the
            // saved login and password.
            PlayerPrefs.SetInt(RememberLoginKey, value ? 1 : 0);

            if (!value)
            {
                PlayerPrefs.DeleteKey(SavedLoginKey);
                PlayerPrefs.DeleteKey(SavedPasswordKey);
            }

            PlayerPrefs.Save();
        }

        private static void TogglePasswordVisibility(TMP_InputField input, Button button)
        {
            // Only Standard counts as visible, so any other content type is treated as hidden and
            // the next toggle shows the text.
            bool isVisible = input.contentType == TMP_InputField.ContentType.Standard;
            SetPasswordVisible(input, button, !isVisible);
        }

        private static void SetPasswordVisible(TMP_InputField input, Button button, bool visible)
        {
            if (input == null || button == null)
                return;

            // The caret and selection are saved first, because changing the content type can reset
            // them.
            int caretPosition = input.caretPosition;
            int selectionAnchorPosition = input.selectionAnchorPosition;
            int selectionFocusPosition = input.selectionFocusPosition;

            input.contentType = visible
                ? TMP_InputField.ContentType.Standard
                : TMP_InputField.ContentType.Password;
            // Forces the field to redraw its text as plain or masked.
            input.ForceLabelUpdate();
            // The saved positions are clamped to the text length; a caret at 5 in a
            // three-character field comes back at 3.
            input.caretPosition = Mathf.Clamp(caretPosition, 0, input.text.Length);
            input.selectionAnchorPosition = Mathf.Clamp(selectionAnchorPosition, 0, input.text.Length);
            input.selectionFocusPosition = Mathf.Clamp(selectionFocusPosition, 0, input.text.Length);

            var label = button.GetComponentInChildren<TMP_Text>();
            if (label != null)
                label.text = GameLocalization.Get(visible ? "auth.password.hide" : "auth.password.show");
        }

        private static void FocusInput(TMP_InputField field)
        {
            if (field == null)
                return;

            // Select gives the field UI focus and ActivateInputField starts editing, so the user
            // can type at once.
            field.Select();
            field.ActivateInputField();
        }
    }
}
