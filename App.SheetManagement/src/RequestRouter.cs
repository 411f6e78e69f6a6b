/*
 * Routes a JSON request string to one of several command handlers and returns that handler's
 * string result. Route parses the request, reads a command id and an action name, lowercases the
 * action and tests it against fixed action sets in a set order, handing the parsed object, the id
 * and the UIApplication to the handler of the first set that holds it. An action that no set holds
 * gets a serialized error reply instead, and any exception raised on the way is caught and also
 * returned as a serialized reply.
 */
using App.Localization;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace App.SheetManagement
{
    /// <summary>
    ///     请求分发器
    /// </summary>
    internal sealed class RequestRouter
    {
        #region 字段

        // 所有请求处理器实例（按功能分类）
        private readonly RevitCommands _revitCommands = new RevitCommands();
        /// <summary>
        /// Each handler is built once with the router and reused on every Route call, so any state
        /// a handler keeps lasts as long as this router instance.
        /// </summary>
        private readonly ModelRequestHandler _modelRequestHandler = new ModelRequestHandler();
        private readonly ViewElementEditor _viewElementEditor = new ViewElementEditor();
        private readonly ViewCommands _viewCommands = new ViewCommands();
        private readonly SheetCommands _sheetCommands = new SheetCommands();
        private readonly DimensionCommands _dimensionCommands = new DimensionCommands();
        private readonly PlaceAndTagCommands _placeAndTagCommands = new PlaceAndTagCommands();
        private readonly GeometryCommandHandler _geometryCommandHandler = new GeometryCommandHandler();
        private readonly ElementCommands _elementCommands = new ElementCommands();
        private readonly ElementRequestHandler _elementRequestHandler = new ElementRequestHandler();
        private readonly MepElementImporter _mepElementImporter = new MepElementImporter();
        private readonly FamilyLoader _familyLoader = new FamilyLoader();
        #endregion

        #region 操作分类集合

        /// <summary>
        /// The action sets are static, so all router instances share them; their entries come from
        /// StringTable at type initialization. Route lowercases the action before each lookup, so a
        /// set entry only matches if it is itself lowercase under invariant rules.
        /// </summary>
        private static readonly HashSet<string> _revitCommandActions = new HashSet<string>
        {
            StringTable.dmd(),
            StringTable.edx(),
            StringTable.edy(),
            StringTable.edz(),
            StringTable.dio()
        };

        private static readonly HashSet<string> _modelActions = new HashSet<string>
        {
            StringTable.eea(),
            StringTable.eeb(),
            StringTable.eec()
        };

        private static readonly HashSet<string> _viewElementActions = new HashSet<string>
        {
            StringTable.eed(),
            StringTable.dvm(),
            StringTable.duf()
        };

        private static readonly HashSet<string> _viewActions = new HashSet<string>
        {
            StringTable.eee(),
            StringTable.eef(),
            StringTable.eeg(),
            StringTable.eeh()
        };

        private static readonly HashSet<string> _sheetActions = new HashSet<string>
        {
            StringTable.eei(),
            StringTable.eej(),
            StringTable.eek(),
            StringTable.djq()
        };

        private static readonly HashSet<string> _dimensionActions = new HashSet<string>
        {
            StringTable.eel(),
            StringTable.eem(),
            StringTable.een()
        };

        private static readonly HashSet<string> _elementActions2 = new HashSet<string>
        {
            StringTable.eeo(),
            StringTable.eep(),
            StringTable.eeq()
        };

        /// <summary>
        /// This set and the next both route to the same geometry handler; keeping them apart
        /// changes only where they sit in the lookup order.
        /// </summary>
        private static readonly HashSet<string> _geometryActions = new HashSet<string>
        {
            StringTable.eer()
        };

        private static readonly HashSet<string> _geometryActions2 = new HashSet<string>
        {
            StringTable.ees()
        };

        private static readonly HashSet<string> _elementActions = new HashSet<string>
        {
            StringTable.eet(),
            StringTable.eeu()
        };

        private static readonly HashSet<string> _elementRequestActions = new HashSet<string>
        {
            StringTable.eev(),
            StringTable.GetString312(),
            StringTable.eew()
        };

        private static readonly HashSet<string> _mepImportActions = new HashSet<string>
        {
            StringTable.eex()
        };

        private static readonly HashSet<string> _familyLoadActions = new HashSet<string>
        {
            StringTable.eey(),
            StringTable.eez()
        };

        #endregion

        /// <summary>
        /// Returns the chosen handler's string unchanged, or a serialized message from JsonHelper
        /// when the action is unknown or an exception is thrown. The caller supplies the
        /// UIApplication, which is passed through as is.
        /// </summary>
        public string Route(string request, UIApplication app)
        {
            try
            {
                // A request that is not a JSON object, such as an array or malformed text, throws
                // here and ends in the catch block below.
                JObject json = JObject.Parse(request);
                // A missing key gives null, and the null-conditional plus coalesce turns it into
                // an empty string, so handlers always receive a non-null id and the set lookups
                // never see a null action.
                string commandId = json[StringTable.eds()]?.ToString() ?? string.Empty;
                string action = json[StringTable.edt()]?.ToString() ?? string.Empty;

                // The checks run in a fixed order and the first set containing the action wins, so
                // if one action name sat in two sets, only the earlier handler would ever run.
                if (_viewElementActions.Contains(action.ToLowerInvariant()))
                {
                    return _viewElementEditor.ExecuteCommand(json, commandId, app);
                }
                if (_modelActions.Contains(action.ToLowerInvariant()))
                {
                    return _modelRequestHandler.Dispatch(json, commandId, app);
                }
                if (_viewActions.Contains(action.ToLowerInvariant()))
                {
                    return _viewCommands.Dispatch(json, commandId, app);
                }
                if (_sheetActions.Contains(action.ToLowerInvariant()))
                {
                    return _sheetCommands.Execute(json, commandId, app);
                }
                if (_dimensionActions.Contains(action.ToLowerInvariant()))
                {
                    return _dimensionCommands.RunCommand(json, commandId, app);
                }
                if (_elementActions2.Contains(action.ToLowerInvariant()))
                {
                    return _placeAndTagCommands.Dispatch(json, commandId, app);
                }
                if (_geometryActions.Contains(action.ToLowerInvariant()))
                {
                    return _geometryCommandHandler.Execute(json, commandId, app);
                }
                // The second geometry set reaches the same Execute method as the first, so the
                // handler must tell the two kinds of request apart from the JSON itself.
                if (_geometryActions2.Contains(action.ToLowerInvariant()))
                {
                    return _geometryCommandHandler.Execute(json, commandId, app);
                }
                if (_elementActions.Contains(action.ToLowerInvariant()))
                {
                    return _elementCommands.Dispatch(json, commandId, app);
                }
                if (_elementRequestActions.Contains(action.ToLowerInvariant()))
                {
                    return _elementRequestHandler.HandleRequest(json, commandId, app);
                }
                if (_mepImportActions.Contains(action.ToLowerInvariant()))
                {
                    return _mepElementImporter.DispatchImport(json, commandId, app);
                }
                if (_familyLoadActions.Contains(action.ToLowerInvariant()))
                {
                    return _familyLoader.LoadByKind(json, commandId, app);
                }
                // This set is checked last, so its actions are used only when no earlier set
                // claims the same name.
                if (_revitCommandActions.Contains(action.ToLowerInvariant()))
                {
                    return _revitCommands.Dispatch(json, commandId, app);
                }

                // The unknown action is placed between two StringTable fragments in its original
                // casing, not the lowercased form used for matching.
                return JsonHelper.SerializeResult(StringTable.edu() + action + StringTable.edv());
            }
            catch (Exception ex)
            {
                // Only the exception message is returned, without its type or stack trace. Handler
                // failures that throw are reported here in the same way as parse failures.
                return JsonHelper.SerializeResult(StringTable.edw() + ex.Message);
            }
        }
    }
}
