/*
 * Reads the device's location through the Plugin.Permissions and Plugin.Geolocator libraries and
 * checks or requests location permission. GPS_GETLOCATIONASYNC checks permission, asks for it if
 * needed, then takes one position fix and packs it into a tGPSRESULT. Failures of any kind come
 * back as a result with ERROR set rather than as an exception. ISPERMITTED only reports the
 * current status, while REQUESTPERMISSION may prompt the user, with a separate polling path on iOS
 * 14 and later.
 */
using System;
using System.Threading.Tasks;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;


namespace CalveVik
{
    class ledgps
    {
        /// <summary>
        /// Holds one location reading. The INT fields store degrees times one million, and ERROR
        /// tells a failed read apart from a genuine reading at 0, 0.
        /// </summary>
        public struct tGPSRESULT
        {
            public double LATITUDE;
            public double LONGITUDE;
            public int LATITUDEINT;
            public int LONGITUDEINT;
            public double ALTITUDE;
            public bool ERROR;
            public string ERRORMSG;
            public double ACCURACY;
            public double SPEED;
        }
        public static tGPSRESULT GPSRESULT;


        public static async System.Threading.Tasks.Task<tGPSRESULT> GPS_GETLOCATIONASYNC()
        {
            // Starts fully zeroed, so on failure altitude, speed and accuracy stay at 0 even
            // though the error branches don't set them.
            tGPSRESULT RES = new tGPSRESULT();

            try
            {

                var status = await Plugin.Permissions.CrossPermissions.Current.CheckPermissionStatusAsync(Plugin.Permissions.Abstractions.Permission.Location);
                if (status != Plugin.Permissions.Abstractions.PermissionStatus.Granted)
                {
                    await Plugin.Permissions.CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Plugin.Permissions.Abstractions.Permission.Location);

                    var results = await Plugin.Permissions.CrossPermissions.Current.RequestPermissionsAsync(Plugin.Permissions.Abstractions.Permission.Location);
                    // The request returns a dictionary keyed by permission, so the Location entry
                    // is read back out to update the status.
                    status = results[Plugin.Permissions.Abstractions.Permission.Location];
                }

                if (status == Plugin.Permissions.Abstractions.PermissionStatus.Granted)
                {
                    Plugin.Geolocator.Abstractions.Position position = null;
                    try
                    {

                        // Waits at most ten seconds for a fix. A timeout or any other geolocator
                        // failure lands in the inner catch below.
                        position = await Plugin.Geolocator.CrossGeolocator.Current.GetPositionAsync(TimeSpan.FromSeconds(10));

                        RES.LATITUDE = position.Latitude;
                        RES.LATITUDEINT = innerLOCATIONTOINT(position.Latitude);
                        RES.LONGITUDE = position.Longitude;
                        RES.LONGITUDEINT = innerLOCATIONTOINT(position.Longitude);
                        RES.ERROR = false;
                        RES.SPEED = position.Speed;
                        RES.ACCURACY = position.Accuracy;
                        RES.ALTITUDE = position.Altitude;
                        RES.ERRORMSG = "";

                    }
                    catch (Exception ex)
                    {
                        RES.ERROR = true;
                        RES.LATITUDE = 0;
                        RES.LONGITUDE = 0;
                        RES.LATITUDEINT = 0;
                        RES.LONGITUDEINT = 0;
                        RES.ERRORMSG = "Konum Bilgisi Alınamadı";
                    }
                }
                else
                {
                    RES.ERROR = true;
                    RES.LATITUDE = 0;
                    RES.LONGITUDE = 0;
                    RES.LATITUDEINT = 0;
                    RES.LONGITUDEINT = 0;
                    RES.ERRORMSG = "Konum Bilgisi Alınamadı, İzin Problemi!";
                }
            }
            catch (Exception ex)
            {

                RES.ERROR = true;
                RES.LATITUDE = 0;
                RES.LONGITUDE = 0;
                RES.LATITUDEINT = 0;
                RES.LONGITUDEINT = 0;
                RES.ERRORMSG = "Konum Bilgisi Alınamadı! Err:" + ex.Message;
            }

            return RES;
        }

        /// <summary>
        /// Rounds to six decimals, then scales to whole micro-degrees. For example, 41.0082376
        /// rounds to 41.008238, which becomes 41008238. Values within ±180 degrees fit easily in
        /// Int32.
        /// </summary>
        private static Int32 innerLOCATIONTOINT(double LOCATION)
        {
            return Convert.ToInt32(Math.Round(LOCATION, 6) * 1000000);
        }

        /// <summary>
        /// Only reads the current status and never prompts, so anything other than Granted,
        /// including Unknown, gives false.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> ISPERMITTED()
        {
            var results = await Plugin.Permissions.CrossPermissions.Current.CheckPermissionStatusAsync(Plugin.Permissions.Abstractions.Permission.Location);

            if (results == Plugin.Permissions.Abstractions.PermissionStatus.Granted)
            {
                return true;
            }
            else
            {
                return false;
            }

        }

        public static async System.Threading.Tasks.Task<bool> REQUESTPERMISSION()
        {
            var permissions = Plugin.Permissions.CrossPermissions.Current;

            var locationStatus = await permissions.CheckPermissionStatusAsync<Plugin.Permissions.LocationPermission>();

            // On iOS 14 and later, the request is started without being awaited. The status is
            // then polled every 50 ms until it leaves Unknown, and the method returns whether it
            // ended as Granted.
            if (Xamarin.Forms.Device.RuntimePlatform.Equals("iOS") && Xamarin.Essentials.DeviceInfo.Version.Major >= 14)
            {
                var req = CrossPermissions.Current.RequestPermissionAsync<LocationPermission>();

                locationStatus = await permissions.CheckPermissionStatusAsync<LocationPermission>();

                while (locationStatus == PermissionStatus.Unknown)
                {
                    await Task.Delay(50);

                    locationStatus = await permissions.CheckPermissionStatusAsync<LocationPermission>();
                }

                if (locationStatus == PermissionStatus.Granted)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            // On other platforms, or older iOS, a non-granted status triggers a request, and a
            // failing request counts as not granted.
            if (locationStatus != PermissionStatus.Granted)
            {
                await permissions.ShouldShowRequestPermissionRationaleAsync(Permission.Location);

                try
                {
                    locationStatus = await CrossPermissions.Current.RequestPermissionAsync<LocationPermission>();
                    return locationStatus == PermissionStatus.Granted;

                }
                catch (Exception ex)
                {
                    return false;
                }
            }

            // Reached only when the first check already found the permission Granted.
            return true;
        }
    }
}
