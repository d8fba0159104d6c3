/*
 * Adds a "GTFO Time Attack" label and a "Join with code" button to the loadout page by cloning the
 * page's share-server-id text and copy button. The button lets a master that is not connected join
 * the API with the configured login. Connecting hides these controls and disconnecting shows them
 * again.
 */
using System;
using System.Collections.Generic;
using CellMenu;
using SNetwork;
using TimeAttackCore.API;
using TimeAttackCore.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TimeAttackCore.UI
{
    internal class JoinGame
    {
        public static string GameName = "";
        public static string Password = "";

        static List<GameObject> spawnedObjects = new List<GameObject>();

        public static void StartupLoad()
        {
            // The whole path must exist at call time, so this runs after the main menu has loaded;
            // each further call adds more copies and more event handlers.
            var shareTransform = GameObject.Find("MainMenuLayer").transform.FindChild("CM_PageLoadout_CellUI(Clone)").FindChild("MovingContent").FindChild("ShareServerId");

            GameObject textObject = GameObject.Instantiate(shareTransform.FindChild("ShareText").gameObject);
            var textLocalizer = textObject.GetComponent<TMP_Localizer>();

            GameObject buttonObject = GameObject.Instantiate(shareTransform.FindChild("Button Copy Clipboard").gameObject);
            var buttonLocalizer = buttonObject.GetComponent<TMP_Localizer>();

            // The localizers are removed from the copies so that the elements keep the custom text
            // set below.
            GameObject.Destroy(textLocalizer);
            GameObject.Destroy(buttonLocalizer);

            textObject.transform.SetParent(shareTransform, false);
            buttonObject.transform.SetParent(shareTransform, false);

            TextMeshPro textMeshPro = textObject.GetComponent<TextMeshPro>();
            textMeshPro.text = "<size=28>GTFO Time Attack:</size>";
            textMeshPro.transform.position -= new Vector3(0, 300, 0);

            var buttonItem = buttonObject.GetComponent<CM_Item>();
            // The managed lambda is cast first to System Action<int> and then to the Il2Cpp
            // delegate type that the game field expects.
            buttonItem.OnBtnPressCallback = (Il2CppSystem.Action<int>)(Action<int>)(i => OnBtnPressCallback(i));
            buttonItem.m_texts[0].text = "Join with code";
            buttonItem.transform.position -= new Vector3(0, 200, 0);

            spawnedObjects.Add(textObject);
            spawnedObjects.Add(buttonObject);

            ApiClient.OnConnect += () =>
            {
                SetVisible(false);
            };

            ApiClient.OnDisconnect += () =>
            {
                SetVisible(true);
            };
        }

        public static void SetVisible(bool visible)
        {
            foreach (var go in spawnedObjects) 
            {
                go.SetActive(visible);
            }
        }

        /// <summary>
        /// Clients and masters that are already connected get the controls hidden instead of
        /// starting a second join.
        /// </summary>
        private static void OnBtnPressCallback(int value)
        {
            if (SNet.IsMaster == false || ApiClient.GetIsConnected())
            {
                SetVisible(false);
                return;
            }

            Plugin.Api.JoinAsync(TimeAttackConfig.GetLogin(), ServerUpdates.HandlerList.Handle);
        }
    }
}
