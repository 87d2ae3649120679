/*
 * Holds one hint: a fixed id, a name, text, optional video, image and audio file names, and a
 * related task. Each settable value raises PropertyChanged when it changes. Text and TextList are
 * linked. Setting Text splits it on semicolons into TextList, and the constructor joins an initial
 * array into Text with "; ". The two therefore round-trip.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Calvavio.ErcDesigner.DataModels {
    public class HintModel: INotifyPropertyChanged {
        public event PropertyChangedEventHandler? PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "") {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public HintModel(string id, string[]? textList) {
			Id = id;
			// A null list leaves Text null and TextList empty. The list ["a","b"] becomes "a; b",
			// which splits back to ["a","b"].
			if(textList != null) Text = String.Join("; ", textList);
        }

        public string Id { get; }

        public string? Name {
            get {
                return this._name;
            }
            set {
                if(value != this._name) {
                    this._name = value;
                    this.NotifyPropertyChanged();
                }
            }
        }

		public string? Text {
			get {
				return this._text;
			}
			set {
				if(value != this._text) {
					this._text = value;
					this.NotifyPropertyChanged();

                    // Entries are trimmed and empties dropped, so "a; ;b" gives ["a","b"] and a
                    // null Text gives an empty array. The Text notification fires before TextList
                    // changes.
                    this.TextList = this._text?.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? Array.Empty<string>();
				}
			}
		}

		public string[] TextList {
			get {
				return this._textList;
			}
			private set {
				// This is a reference comparison, so a new array notifies even when its contents
				// match.
				if(this._textList != value) {
					this._textList = value;
					this.NotifyPropertyChanged();
				}
			}
		}

        public string? VideoFileName {
            get {
                return this._videoFileName;
            }
            set {
                if(value != this._videoFileName) {
                    this._videoFileName = value;
                    this.NotifyPropertyChanged();
                }
            }
        }

        public string? ImageFileName {
            get {
                return this._imageFileName;
            }
            set {
                if(value != this._imageFileName) {
                    this._imageFileName = value;
                    this.NotifyPropertyChanged();
                }
            }
        }

        public string? AudioFileName {
            get {
                return this._audioFileName;
            }
            set {
                if(value != this._audioFileName) {
                    this._audioFileName = value;
                    this.NotifyPropertyChanged();
                }
            }
        }

        public LogicComponentModel RelatedTask {
			get {
				return this._relatedTask;
			}
			set {
				if(value != this._relatedTask) {
					this._relatedTask = value;
					this.NotifyPropertyChanged();
				}
			}
		}

        private string? _name;
		private LogicComponentModel _relatedTask;
        private string? _text;
		private string[] _textList = [];
		private string? _videoFileName;
		private string? _imageFileName;
		private string? _audioFileName;
    }
}
