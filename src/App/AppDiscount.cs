using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace BrinoNia.Launcher.Runtime.App
{
    internal class AppDiscount : MonoBehaviour
    {
        [SerializeField] private Image _background;
        [SerializeField] private Text _text;

        private UnityWebRequest _request;
        private string _steamId;

        private void Awake()
        {
            Hide();
        }

        internal void Show(string steamId)
        {
            if (_steamId == steamId)
                return;

            _steamId = steamId;

            AbortCurrentRequest();

            StartCoroutine(DownloadData(steamId));
        }

        private IEnumerator DownloadData(string steamId)
        {
            Uri uri = new Uri($"https://store.steampowered.com/api/appdetails?appids={steamId}&filters=price_overview");

            using (_request = UnityWebRequest.Get(uri))
            {
                _request.SendWebRequest();

                while (!_request.isDone)
                    yield return null;

                if (string.IsNullOrEmpty(_request.error))
                {
                    ShowDiscount(_request.downloadHandler.text);
                }
            }
        }

        private void ShowDiscount(string response)
        {
            int discount = GetDiscount(response);

            if (discount > 0)
            {
                _text.text = $"-{discount}%";

                Show();
            }
            else
                Hide();
        }

        private int GetDiscount(string response)
        {
            int discount = 0;

            int discount_index = response.IndexOf("discount_percent", StringComparison.Ordinal);

            if (discount_index > 0)
            {
                int colon_index = response.IndexOf(':', discount_index);

                string discounted_percentage_string = response.Remove(0, colon_index + 1);
                discounted_percentage_string = discounted_percentage_string.Remove(discounted_percentage_string.IndexOf(','));

                int.TryParse(discounted_percentage_string, out discount);
            }

            return discount;
        }

        private void Show()
        {
            _background.enabled = true;
            _text.enabled = true;
        }

        private void Hide()
        {
            _background.enabled = false;
            _text.enabled = false;
        }

        private void AbortCurrentRequest()
        {
            if (_request == null)
                return;

            _request.Abort();
            _request.Dispose();
        }

#if UNITY_EDITOR
        private void OnValidate()
        {

        }
#endif
    }
}
