// Stand-in for Com.OneSignal (not served by NuGet here; no push service): records consent and the
// external user id, hands IdsAvailable a device id it keeps, and lets the host or a test open a
// notification so that the handler registered at StartInit(...).HandleNotificationOpened(...).EndInit() runs.
using System;
using System.Collections.Generic;
using Com.OneSignal.Abstractions;

namespace Com.OneSignal.Abstractions
{
    public class OSNotificationPayload
    {
        public Dictionary<string, object> additionalData;
    }

    public class OSNotification
    {
        public OSNotificationPayload payload = new OSNotificationPayload();
    }

    public class OSNotificationOpenedResult
    {
        public OSNotification notification = new OSNotification();
    }
}

namespace Com.OneSignal
{
    public delegate void NotificationOpened(OSNotificationOpenedResult result);

    public delegate void IdsAvailableCallback(string playerID, string pushToken);

    public class OneSignal
    {
        public static OneSignal Current { get; } = new OneSignal();

        public bool ConsentGiven { get; private set; }
        public string ExternalUserId { get; private set; }
        public string DeviceId { get; } = Guid.NewGuid().ToString();
        public string AppId { get; private set; }
        NotificationOpened opened;

        public class Builder
        {
            public Builder HandleNotificationOpened(NotificationOpened handler)
            {
                Current.opened = handler;
                return this;
            }

            public void EndInit() { }
        }

        public Builder StartInit(string appId)
        {
            AppId = appId;
            return new Builder();
        }

        public void UserDidProvidePrivacyConsent(bool granted) => ConsentGiven = granted;

        public void SetExternalUserId(string externalId) => ExternalUserId = externalId;

        public void RemoveExternalUserId() => ExternalUserId = null;

        public void IdsAvailable(IdsAvailableCallback callback) => callback(DeviceId, "push-token-" + DeviceId);

        // the platform's side: the user opens a notification carrying this additional data
        public void OpenNotification(Dictionary<string, object> additionalData)
        {
            var result = new OSNotificationOpenedResult();
            result.notification.payload.additionalData = additionalData;
            opened?.Invoke(result);
        }
    }
}
