using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;

using Autodesk.Aec.ApplicationServices;
using Autodesk.Aec.DatabaseServices;
using Autodesk.Aec.Building.ApplicationServices;
using Autodesk.Aec.Building.DatabaseServices;
using Autodesk.Aec.Building.Hvac.DatabaseServices;
using Autodesk.Aec.Building.Piping.DatabaseServices;

namespace ABSConvert
{
    public class ABSConvert
    {
        #region ABS Export Code

        private Editor mEditor;
        private Database mDatabase;
        private Autodesk.AutoCAD.DatabaseServices.TransactionManager mTransMgr;
        Autodesk.AutoCAD.DatabaseServices.Transaction trans;

        [Autodesk.AutoCAD.Runtime.CommandMethod("ExportABS", "ExportABS", Autodesk.AutoCAD.Runtime.CommandFlags.Modal)]
        public void CmdExportABS()
        {
            try
            {
                // get session editor
                mEditor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
                // get database
                mDatabase = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
                // get transaction manager
                mTransMgr = mDatabase.TransactionManager;
                // The transaction is kept in a field, and every GetObject call through mTransMgr
                // in the helpers runs inside it.
                trans = mTransMgr.StartTransaction();

                // select elements to be processed
                ObjectId[] arrOidsAll = GetMemberObjects("\nSelect Objects to process: ");

                // GetMemberObjects returns null when nothing is selected, and then nothing is exported.
                if (arrOidsAll != null && arrOidsAll.Length > 0)
                {
                    ExportToCadFile(arrOidsAll);
                }

                // The export only reads objects, so aborting discards no changes.
                trans.Abort();
                return;
            }
            catch (System.Exception ex)
            {
                // Any failure ends the command, and its message is shown to the user.
                trans.Abort();
                mEditor.WriteMessage("\n" + ex.Message);
            }
            finally
            {
                // The finally block disposes the transaction on every path, including after an
                // abort.
                trans.Dispose();
            }
        }

        /// <summary>
        /// export file 
        /// </summary>
        private void ExportToCadFile(ObjectId[] arrOids)
        {
            // get path for file save
            SaveFileDialog sdgPath = new SaveFileDialog();

            sdgPath.Title = "Select Location to Save Data";
            // Only a default name is given, with no extension, so the file gets whatever name the
            // user confirms.
            sdgPath.FileName = "ABSDATA";
            if (sdgPath.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            string filePath = sdgPath.FileName;

            // create file
            StreamWriter sw = File.CreateText(filePath);

            foreach (ObjectId partId in arrOids)
            {
                // A part that throws is skipped with a message, and the rest of the selection is
                // still written.
                try
                {
                    // openErased is true, so ids of erased objects still open here instead of
                    // throwing.
                    Member memberObj = (Member)mTransMgr.GetObject(partId, OpenMode.ForRead, true);

                    if (memberObj != null)
                    {
                        Duct ductObj = memberObj as Duct;
                        DuctFitting ductFittingObj = memberObj as DuctFitting;
                        DuctFlex ductFlexObj = memberObj as DuctFlex;
                        MultiViewPart mvPartObj = memberObj as MultiViewPart;
                        Pipe pipeObj = memberObj as Pipe;
                        PipeFitting pipeFitObj = memberObj as PipeFitting;

                        // Only the six selectable part types go further; any other member is
                        // ignored with no line written.
                        if (ductObj != null || ductFittingObj != null || ductFlexObj != null || mvPartObj != null || pipeObj != null || pipeFitObj != null)
                        {

                            if (ductObj != null)
                            {
                                WriteProperties(ductObj, sw);
                            }
                            else if (ductFittingObj != null)
                            {
                                WriteProperties(ductFittingObj, sw);
                            }
                            else if (ductFlexObj != null)
                            {
                                WriteProperties(ductFlexObj, sw);
                            }

                            // This chain is checked on its own, separate from the duct chain.
                            // MultiViewPart is tested last, so a part that is also a pipe or pipe
                            // fitting is written once, under that type.
                            if (pipeObj != null)
                            {
                                WriteProperties(pipeObj, sw);
                            }
                            else if (pipeFitObj != null)
                            {
                                WriteProperties(pipeFitObj, sw);
                            }
                            else if (mvPartObj != null)
                            {
                                WriteProperties(mvPartObj, sw);
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    mEditor.WriteMessage("\nSkipped " + partId.ToString() + ": " + ex.Message);
                }
            }

            // Closing the writer flushes the buffered lines to the file.
            sw.Close();

            // This message is written even if some parts were skipped by the catch above.
            mEditor.WriteMessage("\nFinshed");
        }

        /// <summary>
        /// write properties to text file
        /// </summary>
        /// <param name="memberObj">object whose properties are to be written to the file</param>
        /// <param name="SW">filehandle of the text file</param>
        private void WriteProperties(Member memberObj, StreamWriter SW)
        {
            // Each output line is comma separated: part type, description, system name, connector
            // count, then five values for each non-curve connector that has a profile: shape,
            // width x height, point, direction, node axis.
            string strOutputText = memberObj.PartType.ToString();

            // get the pipe's catalog data
            DataRecord dataRecord = PartManager.GetPartData(memberObj);

            // look up the pipe's custom data field
            try
            {
                // The description field is found by adding the Description addend to the general
                // context value. If it is missing (NotFound), an empty column is still written so
                // the system name stays in the third column.
                DataField dataField = dataRecord.DataFields.FindByContext((Context)((int)Contexts.ContextGeneral + (int)ContextAddends.Description));
                strOutputText = strOutputText + "," + dataField.ValueString;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                // not found
                if (ex.ErrorStatus == Autodesk.AutoCAD.Runtime.ErrorStatus.NotFound)
                {
                    strOutputText = strOutputText + ",";
                }
            }

            // get the system to which the part belongs
            ObjectId systemId = memberObj.SystemId;

            // open SystemDefinition object
            SystemDefinition systemObj = (SystemDefinition)mTransMgr.GetObject(systemId, OpenMode.ForRead, true);

            // get system name
            strOutputText = strOutputText + "," + systemObj.Name.ToString();

            // get number of connectors connector (Do not count curve connector.)
            ConnectionComponentMemberCollection CCMC = memberObj.ConnectionComponentMembers;
            // Curve connectors are left out of the count, as they are in the per-connector block
            // below.
            int Total = 0;

            foreach (ConnectionComponentMember CCM in CCMC)
            {
                if (!CCM.IsCurveConnector)
                {
                    Total++;
                }
            }

            // add total connector to buffer
            strOutputText = strOutputText + "," + Total.ToString();

            // write what we collected for this pipe
            Total = 0;
            foreach (ConnectionComponentMember CCM in CCMC)
            {
                // Total now acts as a running position over all connectors, curve ones included.
                // It is incremented before use, so Total - 1 is the connector's layout node index,
                // counted from 0.
                Total++;

                if (!CCM.IsCurveConnector)
                {
                    // Connectors with no profile add no columns, so the number of connector groups
                    // can be lower than the count written above.
                    if (!CCM.ProfileId.IsNull)
                    {
                        Autodesk.Aec.Building.DatabaseServices.ProfileDefinition profileDef = (Autodesk.Aec.Building.DatabaseServices.ProfileDefinition)mTransMgr.GetObject(CCM.ProfileId, OpenMode.ForRead, false);

                        // write profile definition type
                        strOutputText = strOutputText + "," + profileDef.ProfileShape.ToString();

                        // write connector profile size
                        strOutputText = strOutputText + "," + profileDef.NominalWidth.ToString() + "x" + profileDef.NominalHeight.ToString();

                        // write out the point for this connector
                        strOutputText = strOutputText + "," + CCM.Point.ToString();

                        // get the connectors point direction attribute
                        Vector3d nodeDirection = memberObj.GetLayoutNodeDirectionAtPoint(CCM.Point);
                        strOutputText = strOutputText + "," + nodeDirection.ToString();

                        // get the y-axis of the node's coordinate system
                        Matrix3d matLocal = memberObj.GetLayoutNodeCoordinateSystem(Total - 1);
                        Vector3d nodeYaxis = matLocal.CoordinateSystem3d.Yaxis;
                        strOutputText = strOutputText + "," + nodeYaxis.ToString();
                    }
                }
            }

            // write line
            SW.WriteLine(strOutputText);
        }

        #endregion

        #region Show Connected from 21.4 SP1

        [Autodesk.AutoCAD.Runtime.CommandMethod("ShowConnectedParts", "ShowConnectedParts", Autodesk.AutoCAD.Runtime.CommandFlags.Modal)]
        public void ShowConnected()
        {
            try
            {
                // get session editor
                mEditor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
                // get database
                mDatabase = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
                // get transaction manager
                mTransMgr = mDatabase.TransactionManager;
                // Set up the same way as in CmdExportABS, so the helpers share this transaction.
                trans = mTransMgr.StartTransaction();

                // select object whose connectors are to be measured for connection
                Member memberObj = getMemberObject("\nSelect object to highlight connected objects:");

                // highlight connected parts
                if (memberObj != null)
                {
                    // get connected parts
                    ObjectIdCollection connectedIds = this.getConnectedObjects(memberObj);

                    //highlight
                    foreach (ObjectId objId in connectedIds)
                    {
                        // Each connected id is reopened read-only for highlighting.
                        Member tmpMember = (Member)mTransMgr.GetObject(objId, OpenMode.ForRead, false);
                        tmpMember.Highlight();
                        tmpMember.Dispose();
                    }

                    // pause the screen so the highligher can be seen
                    mEditor.GetString("\nPress enter to continue");

                    // unhighlight
                    foreach (ObjectId objId in connectedIds)
                    {
                        // Objects are opened again here because they were disposed after
                        // highlighting.
                        Member tmpMember = (Member)mTransMgr.GetObject(objId, OpenMode.ForRead, false);
                        tmpMember.Unhighlight();
                        tmpMember.Dispose();
                    }

                    // Commit ends the transaction that also holds the member opened by
                    // getMemberObject.
                    trans.Commit();
                    return;
                }
                else
                {
                    // Cancelling the pick aborts, leaving the drawing untouched.
                    trans.Abort();
                    return;
                }
            }
            catch (System.Exception)
            {
                trans.Abort();
            }
            finally
            {
                trans.Dispose();
            }
        }

        /// <summary>
        /// prompt to select parts to be processed
        /// only members (aec 2010 ducts/pipes and 2010 parts can be selected
        /// </summary>
        /// <param name="prompt">prompt to be shown to user</param>
        /// <returns>arrays of object ids</returns>
        private ObjectId[] GetMemberObjects(string prompt)
        {
            try
            {
                // get active document
                mEditor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
                // get database
                mDatabase = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
                // get transaction manager
                mTransMgr = mDatabase.TransactionManager;

                // prompt for options
                PromptSelectionOptions pso = new PromptSelectionOptions();

                // add filter
                TypedValue entType = new TypedValue((int)DxfCode.Start, "AECB_DUCT,AECB_DUCTFITTING,AECB_DUCTFLEX,AECB_MVPART,AECB_PIPEFITTING,AECB_PIPE");
                TypedValue[] filterList = new TypedValue[] { entType };
                SelectionFilter filter = new SelectionFilter(filterList);

                // get selection set
                PromptSelectionResult result = mEditor.GetSelection(pso, filter);

                // Any status but OK gives null, as result.Value is then null.
                if (result.Status != PromptStatus.OK)
                {
                    return null;
                }

                SelectionSet ss = result.Value;

                // return object id's
                return ss.GetObjectIds();
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }

        #endregion

        #region Show Connected from 21.3

        /// <summary>
        /// The group name comes first and the global name second.
        /// </summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("ShowConnectedParts", "ListConnectedParts", Autodesk.AutoCAD.Runtime.CommandFlags.Modal)]
        public void ListConnected()
        {
            try
            {
                // get session editor
                mEditor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
                // get database
                mDatabase = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
                // get transaction manager
                mTransMgr = mDatabase.TransactionManager;
                trans = mTransMgr.StartTransaction();

                // select object whose connectors are to be measured for connection
                Member memberObj = getMemberObject("\nSelect object to list connected objects:");

                // list connected parts
                if (memberObj != null)
                {
                    // get connected objects
                    ObjectIdCollection connectedIds = this.getConnectedObjects(memberObj);

                    //list connected connectors
                    foreach (ObjectId objId in connectedIds)
                    {
                        Member tmpMember = (Member)mTransMgr.GetObject(objId, OpenMode.ForRead, false);
                        // List writes the member's own listing to the command line.
                        tmpMember.List();
                        tmpMember.Dispose();
                    }

                    // Commit is used even though listing only reads objects.
                    trans.Commit();
                    return;
                }
                else
                {
                    trans.Abort();
                    return;
                }
            }
            catch (SystemException)
            {
                trans.Abort();
            }
            finally
            {
                trans.Dispose();
            }
        }

        /// <summary>
        /// prompt to select part whose connected parts are to be listed
        /// only members (aec 2010 ducts/pipes and 2010 parts can be selected
        /// </summary>
        /// <param name="prompt">prompt to be shown to user</param>
        /// <returns>an object of the class Member</returns>
        private Member getMemberObject(string prompt)
        {
            // Stays null when the user cancels, which callers treat as nothing to do.
            Member memberObj = null;

            try
            {
                // get active document
                mEditor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
                // get database
                mDatabase = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
                // get transaction manager
                mTransMgr = mDatabase.TransactionManager;

                // prompt for a single entity
                PromptEntityOptions peo = new PromptEntityOptions(prompt);

                // set error message for wrong class
                peo.SetRejectMessage("\nObject must be of type Member.");

                // add allowed classes
                peo.AddAllowedClass(typeof(Member), exactMatch: false);

                // get entity
                PromptEntityResult per = mEditor.GetEntity(peo);

                // As in GetMemberObjects, any status but OK returns null.
                if (per.Status != PromptStatus.OK)
                {
                    return null;
                }

                ObjectId objId = per.ObjectId;

                // open block table for read
                BlockTable blockTable = (BlockTable)mTransMgr.GetObject(mDatabase.BlockTableId, OpenMode.ForRead, false);

                // get block table pointer
                BlockTableRecord bToWrite = (BlockTableRecord)
                    mTransMgr.GetObject(blockTable[BlockTableRecord.ModelSpace],
                    OpenMode.ForWrite, false);

                // open the entity
                memberObj = (Member)mTransMgr.GetObject(objId, OpenMode.ForRead, false);
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            return memberObj;
        }

        /// <summary>
        /// list connected parts from a member object
        /// </summary>
        /// <param name="member">member object</param>
        private ObjectIdCollection getConnectedObjects(Member member)
        {
            // set buffer to pass back
            ObjectIdCollection objIds = new ObjectIdCollection();

            // get connection collection of member
            ConnectionComponentMemberCollection connects = member.ConnectionComponentMembers;

            foreach (ConnectionComponentMember connect in connects)
            {
                // collect the ids of the members connected at this connector
                foreach (ObjectId connectedId in connect.GetConnectedMembers())
                {
                    objIds.Add(connectedId);
                }

                // Connector details go to the command line as a side effect of collecting ids.
                mEditor.WriteMessage("\n\tConnection name: " + connect.Name);
                mEditor.WriteMessage("\n\tConnection domain: " + connect.Domain.ToString());
                mEditor.WriteMessage("\n\tConnection style id: " + connect.StyleId.ToString());
                mEditor.WriteMessage("\n\tConnection type: " + connect.ConnectionType.ToString());
                Vector3d nodeDirection = member.GetLayoutNodeDirectionAtPoint(connect.Point);
                // Multi-view parts report direction from the connector itself; other members use
                // the layout node direction at the connector point, which is computed for every
                // connector either way.
                if (member is MultiViewPart)
                {
                    mEditor.WriteMessage("\n\tDirection: " + connect.Direction.ToString());
                }
                else
                {
                    mEditor.WriteMessage("\n\tDirection: " + nodeDirection.ToString());
                }
                mEditor.WriteMessage("\n\tFlow type: " + connect.FlowType.ToString());
                mEditor.WriteMessage("\n\tGender: " + connect.Gender.ToString());
                mEditor.WriteMessage("\n\tIs Curve connector: " + connect.IsCurveConnector.ToString());
                mEditor.WriteMessage("\n\tSystem type: " + connect.SystemType.ToString());
                mEditor.WriteMessage("\n\tPosition: " + connect.Point.ToString());

                // Size and shape are printed only for connectors that have a profile.
                if (!connect.ProfileId.IsNull)
                {
                    Autodesk.Aec.Building.DatabaseServices.ProfileDefinition profileDef = (Autodesk.Aec.Building.DatabaseServices.ProfileDefinition)mTransMgr.GetObject(connect.ProfileId, OpenMode.ForRead, false);
                    mEditor.WriteMessage("\nConnector Size = " + profileDef.NominalWidth.ToString() + ", " + profileDef.NominalHeight.ToString());
                    mEditor.WriteMessage("\nLibrary = " + profileDef.ProfileShape.ToString());
                }
            }

            return objIds;
        }

        #endregion
    }
}
