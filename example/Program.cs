/*
 * Does the loader's part, as BepInEx does it: puts the plugin component on a GameObject, so its
 * Config comes from BepInEx/config/<guid>.cfg under the working directory and its Awake runs.
 * The log shows on the console. The arguments are the game's, so -biglobby-host and
 * -biglobby-client reach the plugin's local test mode.
 */
new UnityEngine.GameObject("BepInEx_Manager").AddComponent<BigLobby.Plugin>();
