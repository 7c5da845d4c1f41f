/*
 * Fills a TrialViewModel's GPS coordinates, three-word location and location town from the device
 * position. Execute checks GPS support and location permission for the platform, then reads one
 * position with a 30-second timeout. It stores the coordinates and the three-word location, and
 * then, only with a network connection, reverse-geocodes the position and passes the placemarks to
 * GetPincodeAndTown. Exceptions are reported through ErrorMessageDialog, and the busy indicator is
 * hidden in the finally block.
 */
using Plugin.Connectivity;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using FensaRex.DataContext.ViewModels;
using FensaRex.Helpers;
using FensaRex.NativeServices;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace FensaRex.Commands
{
    public class GetGPSCoordinatesCommand : CommandBase
    {
        public override async void Execute(object parameter)
        {
            // On UWP, a device without GPS support stops here, before any permission check.
            if (Device.RuntimePlatform == Device.UWP && !App.IsGPSSupported)
            {
                ErrorMessageDialog.ShowMessage(Messages.GPSNotSupported);
                return;
            }
            var platform = DeviceInfo.Platform;
            var trial = (TrialViewModel)parameter;
            try
            {
                IGeolocator geoLocator = CrossGeolocator.Current;

                // Android needs the when-in-use location permission granted and geolocation turned
                // on. Other platforms ask the IGeocode service.
                if (platform == DevicePlatform.Android)
                {
                    if (await CommonHelper.CheckPermissions<Permissions.LocationWhenInUse>() != PermissionStatus.Granted
                        || !geoLocator.IsGeolocationEnabled)
                    {
                        await App.ShowAlert(string.Format(Messages.TurnOnLocation, "mobile"));
                        return;
                    }
                }
                else
                {
                    var result = await DependencyService.Get<IGeocode>().CheckLocationPermission();
                    if (!result)
                    {
                        await App.ShowAlert(string.Format(Messages.TurnOnLocation, "tablet"));
                        return;
                    }
                }

                await App.ShowBusyIndicator();

                geoLocator.DesiredAccuracy = 2;
                // Waits at most 30000 ms, that is 30 seconds, for one position.
                var position = await geoLocator.GetPositionAsync(TimeSpan.FromMilliseconds(30000));
                if (position == null)
                {
                    App.HideBusyIndicator();
                    await App.ShowAlert(string.Format(Messages.TurnOnLocation, "mobile/tablet"));
                    return;
                }
                IEnumerable<Placemark> placemarks;

                // Invariant culture keeps '.' as the decimal separator in any locale, so the comma
                // between latitude and longitude stays unambiguous, e.g. "51.5,-0.12".
                var location = string.Format("{0},{1}",
                    position.Latitude.ToString(CultureInfo.InvariantCulture), position.Longitude.ToString(CultureInfo.InvariantCulture));
                // The coordinates and the three-word location are set before the network check, so
                // they are kept even when the town lookup is skipped offline.
                trial.GPSCoordinates = location;
                trial.ThreeWordsLocation = await DataProvider.ConvertPositionTo3WordsLocation(position);

                if (!CrossConnectivity.Current.IsConnected)
                {
                    await App.HideBusyIndicator();
                    await App.ShowAlert(Messages.NoNetwork);
                    return;
                }
                // Android uses Essentials geocoding. Other platforms use the IGeocode service's
                // placemark lookup.
                if (platform == DevicePlatform.Android)
                {
                    placemarks = await Geocoding.GetPlacemarksAsync(position.Latitude, position.Longitude);
                }
                else
                {
                    placemarks = await DependencyService.Get<IGeocode>().PlatformGetPlacemarksAsync(position.Latitude, position.Longitude);
                }
                trial.TrialLocationTown = GetPincodeAndTown(placemarks);
            }
            catch (Exception ex)
            {
                // A failure while offline gets the network alert first, and every exception is
                // then shown through ErrorMessageDialog.
                if (!CrossConnectivity.Current.IsConnected)
                {
                    await App.HideBusyIndicator();
                    await App.ShowAlert(Messages.NoNetwork);
                }
                ErrorMessageDialog.ShowError(ex);
            }
            finally
            {
                // Runs on every exit, including the early returns inside try, so the indicator is
                // hidden again even on paths that already hid it.
                App.HideBusyIndicator();
            }
        }

        /// <summary>
        /// Builds "postcode, town" from the first placemark that has a postal code, or the postcode
        /// alone when no town is found. If no placemark has a postal code, the result is an empty
        /// string. Town preference is Locality, then SubLocality, then FeatureName, then
        /// SubAdminArea.
        /// </summary>
        private string GetPincodeAndTown(IEnumerable<Placemark> placemarks)
        {
            string postalLocationName = string.Empty;
            foreach (var place in placemarks)
            {
                if (!string.IsNullOrEmpty(place.PostalCode))
                {
                    string pincode = place.PostalCode;
                    var town = string.Empty;
                    if (!string.IsNullOrEmpty(place.Locality))
                    {
                        town = place.Locality;
                    }
                    else if (!string.IsNullOrEmpty(place.SubLocality))
                    {
                        town = place.SubLocality;
                    }
                    else if (!string.IsNullOrEmpty(place.FeatureName) &&
                        place.FeatureName.Trim().ToLower() != place.PostalCode.Trim().ToLower())
                    {
                        int r;
                        // FeatureName is used only when it differs from the postal code (ignoring
                        // case and outer spaces) and is not a number once non-word characters are
                        // removed. "12-B" becomes "12B" and is kept, while "22-13" becomes "2213"
                        // and is skipped. Once this branch is chosen, SubAdminArea is not tried,
                        // even if FeatureName was skipped.
                        var strippedFeatureName = Regex.Replace(place.FeatureName, "[^\\w\\d]", "");
                        bool isNumeric = int.TryParse(strippedFeatureName, out r);
                        if (!isNumeric)
                        {
                            town = place.FeatureName;
                        }
                    }
                    else if (!string.IsNullOrEmpty(place.SubAdminArea))
                    {
                        town = place.SubAdminArea;
                    }
                    if (!string.IsNullOrEmpty(town))
                    {
                        postalLocationName = pincode + ", " + town;
                        break;
                    }
                    // When no town is found, only the postcode is used, and the search ends at
                    // this placemark.
                    postalLocationName = pincode;
                    break;
                }
            }
            return postalLocationName;
        }

        internal static class Messages
        {
            public const string TurnOnLocation = "Please enable Location services in {0} settings to proceed further.";
            public const string GPSNotSupported = "GPS is not supported in this device.";
            public const string NoNetwork = "Internet is required to get Trial Location Town.";

        }
    }
}
