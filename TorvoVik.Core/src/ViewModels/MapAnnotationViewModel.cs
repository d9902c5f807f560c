/*
 * Edits a map annotation's text and coordinates. On save, it writes them back into the Annotation
 * and publishes an AddAnnotationMessage through the messenger. Validity of the text and of both
 * coordinates is combined into IsValid, which also gates the Save command. When the view first
 * asks for UTM or MGRS display, the current coordinates are converted once to fill those fields.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using MvvmCross.Core.ViewModels;
using TorvoVik.Core.Helpers;
using TorvoVik.Core.Interfaces;
using TorvoVik.Core.Models;
using MvvmCross.Platform;
using ReactiveUI;
using TorvoVik.Core.Services.Messages;
using MvvmCross.Plugins.Messenger;
using System.Reactive.Linq;
using System.Reactive;
using System.Windows.Input;

namespace TorvoVik.Core.ViewModels
{
    public class MapAnnotationViewModel : CoordinateEntryViewModel
    {
        private readonly Annotation _model;
        private string _text;
        private readonly ObservableAsPropertyHelper<bool> _isValid;
        private readonly ObservableAsPropertyHelper<bool> _isSaving;
        private readonly ObservableAsPropertyHelper<bool> _isTextValid;
        private readonly ObservableAsPropertyHelper<string> _textError;

        public MapAnnotationViewModel(Annotation annotation) : base(Mvx.Resolve<IUserSettingsService>())
        {
            _model = annotation;

            Latitude = annotation.Latitude;
            Longitude = annotation.Longitude;
            Text = annotation.Text;

            // Where plus FirstAsync run the conversion only the first time ShowUtm turns true.
            // Later coordinate edits do not refresh these fields here, and a conversion that
            // throws leaves them unchanged. A missing coordinate is converted as 0.
            this.WhenAnyValue(x => x.ShowUtm)
                .Where(show => show)
                .FirstAsync()
                .Subscribe(_ =>
                {
                    try
                    {
                        var utm = GeoConversions.LatLonToUtm(Latitude.GetValueOrDefault(), Longitude.GetValueOrDefault());
                        IsNorthernHemisphere = utm.IsNorthernHemisphere;
                        UtmZone = utm.Zone;
                        Easting = utm.X;
                        Northing = utm.Y;
                    }
                    catch { }
                });
            // This follows the same one-shot pattern for MGRS, storing the converted result in its
            // string form.
            this.WhenAnyValue(x => x.ShowMgrs)
                .Where(show => show)
                .FirstAsync()
                .Subscribe(_ =>
                {
                    try
                    {
                        var mgrs = GeoConversions.LatLonToMgrs(Latitude.GetValueOrDefault(), Longitude.GetValueOrDefault());
                        Mgrs = mgrs.ToString();
                    }
                    catch { }
                });

            _isTextValid = this.WhenAnyValue(x => x.Text,
                text => !string.IsNullOrWhiteSpace(text))
                .ToProperty(this, x => x.IsTextValid);
            // A blank or whitespace-only Text yields "Field must not be blank.", while valid text
            // yields null. Null is also the starting value.
            _textError = this.WhenAnyValue(x => x.IsTextValid,
                                                (bool valid) => valid)
                                      .Select(err => err ? null : "Field must not be blank.")
                                      .ToProperty(this, x => x.TextError, (string)null);

            var isValid = this.WhenAnyValue(
                x => x.IsTextValid,
                x => x.IsLongitudeValid,
                x => x.IsLatitudeValid,
                (text, lon, lat) => text && lon && lat);
                _isValid = isValid.ToProperty(this, x => x.IsValid);

            // The command can run only while isValid last reported true. GetValueOrDefault turns a
            // missing coordinate into 0 before it is copied into the model.
            var save = ReactiveCommand.Create(() =>
            {
                _model.Latitude = Latitude.GetValueOrDefault();
                _model.Longitude = Longitude.GetValueOrDefault();
                _model.Text = Text;
                Mvx.Resolve<IMvxMessenger>().Publish(new AddAnnotationMessage(this, _model));
            }, isValid);
            // Create wraps a synchronous action, so IsExecuting, and therefore IsSaving, is true
            // only while that action runs.
            _isSaving = save.IsExecuting.ToProperty(this, vm => vm.IsSaving, deferSubscription: false, scheduler: null);

            Save = save;
        }

        public ICommand Save { get; }

        public bool IsSaving => _isSaving.Value;

        public override bool IsEditable => false;

        public string Text
        {
            get { return _text; }
            set { this.SetProperty(ref _text, value); }
        }

        public string TextError => _textError.Value;

        public bool IsTextValid => _isTextValid.Value;

        public override bool IsValid => _isValid.Value;

    }
}
