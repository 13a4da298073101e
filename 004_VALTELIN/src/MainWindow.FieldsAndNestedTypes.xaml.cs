/*
 * Holds MainWindow's shared static state and its helper types. Three map classes keep a timestamp,
 * latitude and longitude beside their map control base, each with a Copy that moves only those
 * fields (and an index for lines). CustomWebClient puts a settable timeout on each request,
 * CustomSort orders video and tmy file rows for a data grid, and MapPoints copies a sensor data
 * list and adds a load flag.
 */
using MapControl;
using VALTELIN.Common;
using VALTELIN.Controls;
using VALTELIN.Models;
using VALTELIN.Properties;
using VALTELIN.ViewModels;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.Caching;
using System.Security.Cryptography;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Cursors = System.Windows.Input.Cursors;
using MessageBox = System.Windows.MessageBox;

namespace VALTELIN
{
    public partial class MainWindow
    {
        #region fields

        /// <summary>
        /// Registered as "ViewModel" with MainWindow as owner and no metadata, so its value is null
        /// until set.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
           "ViewModel", typeof(MainWindowViewModel), typeof(MainWindow));

        /// <summary>
        /// Read once when MainWindow's static fields are initialized, so Application.Current must
        /// already exist by then.
        /// </summary>
        private static Dispatcher m_dispatcher = Application.Current.Dispatcher;

        private static bool m_IsCmdActionStart = false;
        private static bool m_IsUiActionStart = false;

        #endregion fields

        //--------------------------------------------------------------------
        private static System.Net.Http.HttpClient httpClient = null;

        private class MapPoint : MapItem
        {
            public DateTime m_TimeStamp;
            public float m_Latitude;
            public float m_Longitude;

            /// <summary>
            /// Only the fields declared here are copied; the position held by the MapItem base
            /// stays as it was.
            /// </summary>
            public void Copy(MapPoint src)
            {
                m_TimeStamp = src.m_TimeStamp;
                m_Latitude = src.m_Latitude;
                m_Longitude = src.m_Longitude;
            }
        }

        private class MapLineParts : MapControl.Location
        {
            public DateTime m_TimeStamp;
            public float m_Latitude;
            public float m_Longitude;

            public MapLineParts(float latitude, float longitude) : base(latitude, longitude)
            {
                m_Latitude = latitude;
                m_Longitude = longitude;
            }

            /// <summary>
            /// The base Location's coordinates are not touched, so after a copy the float fields
            /// and the base position can differ.
            /// </summary>
            public void Copy(MapLineParts src)
            {
                m_TimeStamp = src.m_TimeStamp;
                m_Latitude = src.m_Latitude;
                m_Longitude = src.m_Longitude;
            }
        }

        private class MapLine : MapPolyline
        {
            public DateTime m_TimeStamp;
            public float m_Latitude;
            public float m_Longitude;
            public int m_Index;

            public void Copy(MapLine src)
            {
                m_TimeStamp = src.m_TimeStamp;
                m_Latitude = src.m_Latitude;
                m_Longitude = src.m_Longitude;
                m_Index = src.m_Index;
            }
        }

        public class CustomWebClient : System.Net.WebClient
        {
            /// <summary>
            /// Each request gets the Timeout current at creation, so a change applies to the next
            /// request, not one already running.
            /// </summary>
            protected override System.Net.WebRequest GetWebRequest(Uri address)
            {
                System.Net.WebRequest request = base.GetWebRequest(address);
                request.Timeout = Timeout;
                return request;
            }

            /// <summary>
            /// Milliseconds, as WebRequest.Timeout expects; 30000 is 30 seconds.
            /// </summary>
            public int Timeout { get; set; } = 30000;
        }

        public class CustomSort : IComparer
        {
            private ListSortDirection _direction;
            private DataGridColumn _column;

            public CustomSort(ListSortDirection direction, DataGridColumn column)
            {
                _direction = direction;
                _column = column;
            }

            /// <summary>
            /// Both arguments are cast to the type of x, so all rows passed in must be of one kind.
            /// Tmy rows sorted by any column other than name or size keep result 0 and count as
            /// equal.
            /// </summary>
            public int Compare(object x, object y)
            {
                int result = 0;
                if (x is VideoFileData)
                {
                    VideoFileData videoX = (VideoFileData)x;
                    VideoFileData videoY = (VideoFileData)y;
                    // Comparison starts at the second character, so the first never affects order
                    // and each value needs at least one character.
                    result = string.Compare(videoX.開始時刻.Value.Substring(1), videoY.開始時刻.Value.Substring(1));
                }
                else
                {
                    TmyFileData tmyX = (TmyFileData)x;
                    TmyFileData tmyY = (TmyFileData)y;
                    if (_column.SortMemberPath == "ファイル名.Value")
                    {
                        result = string.Compare(tmyX.ファイル名.Value.Substring(1), tmyY.ファイル名.Value.Substring(1));
                    }
                    if (_column.SortMemberPath == "サイズ")
                    {
                        // The size text (12MB, 500k, 800) is read back as bytes, so sizes compare by value, not as text.
                        Func<string, long> bytes = size => TmyFileData.ByteFormat().Where(unit => size.EndsWith(unit.tag))
                            .Select(unit => long.Parse(size.Substring(0, size.Length - unit.tag.Length)) * Math.Abs(unit.valueUnit)).First();
                        // First picks the earliest unit in ByteFormat's order whose tag ends the
                        // text, so that order decides which tag wins when one tag is also the end
                        // of another.
                        result = bytes(tmyX.サイズ).CompareTo(bytes(tmyY.サイズ));
                    }
                }
                // Flipping the sign afterwards lets the same per-column rules serve both
                // directions.
                if (ListSortDirection.Descending == _direction)
                {
                    result = -result;
                }
                return result;
            }
        }

        private class MapPoints : List<SensorDatum>
        {
            public bool IsLoaded;

            /// <summary>
            /// Elements are added in src order into a separate list, so later adds or removes on
            /// src don't reach it; IsLoaded starts false.
            /// </summary>
            public MapPoints(List<SensorDatum> src)
            {
                for (int i = 0; src.Count > i; i++)
                {
                    Add(src[i]);
                }
            }
        }

        public delegate void CallbackCheckUpdate(string response);

        private delegate void OnInternetResult(bool internetStatus);

        private enum PlayInhibitState
        {
            None = 0,
            VideoFolderSelecting = 1,
            FileBackingUp = 2,
            TmyFolderSelecting = 3,
        }
    }
}
