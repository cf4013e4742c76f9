/*
 * Defines what a plug implements so connectors can attach at its connection point, including
 * checks for accepting connections and mouse proximity.
 */
using System.Windows;
using System.Windows.Controls;
using Elsavex.Helpers;

namespace Elsavex.Controls {
    public interface Plug_base {
        double Emphasized { get; set; }
        int ModuleId { get; }
        Point ConnectionPoint { get; set; }
        bool isUiPlug();
        void AddConnector( Connector c );
        bool canAcceptConnection();
        bool MouseNearHole( Point p );
        void emphasizeLines();

    }






}
