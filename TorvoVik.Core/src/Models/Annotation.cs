/*
 * A map annotation with a fixed string key, a settable position and settable text.
 */
using System;
using System.Reactive.Linq;
using Newtonsoft.Json;
using ReactiveUI;

namespace TorvoVik.Core.Models
{
    public class Annotation : ModelObject
    {
        public string Key { get; }

        private double _latitude;
        public double Latitude
        {
            get { return _latitude; }
            set { SetProperty(ref _latitude, value); }
        }

        private double _longitude;
        public double Longitude
        {
            get { return _longitude; }
            set { SetProperty(ref _longitude, value); }
        }

        private string _text;
        public string Text
        {
            get { return _text; }
            set { SetProperty(ref _text, value); }
        }
        
        /// <summary>
        /// A new annotation gets a fresh GUID string as its key and empty text.
        /// </summary>
        public Annotation(double latitude, double longitude) : this(Guid.NewGuid().ToString(), latitude, longitude, string.Empty)
        {
        }

        /// <summary>
        /// Newtonsoft.Json uses this constructor on deserialization, which is how the get-only Key
        /// is restored from stored data instead of being regenerated.
        /// </summary>
        [JsonConstructor]
        private Annotation(string key, double latitude, double longitude, string text)
        {
            Key = key;
            Latitude = latitude;
            Longitude = longitude;
            Text = text;
        }
    }
}
