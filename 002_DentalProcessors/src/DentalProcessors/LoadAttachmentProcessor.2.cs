/*
 * Declares what the attachment-loading step reads and writes, chooses an insertion axis for each
 * jaw, and loads attachment meshes from library files. Files that are locked, empty or unlicensed
 * are rejected, and accepted meshes are stamped with load-time metadata: axes, location, matrix,
 * oriented box and file signature. That metadata is read back by ReloadAttachmentMatrix in
 * PrepareAction, by AttachmentReinitAxesFromAttachmentMetaData in FinalizeAction, and by
 * WasThisAttachmentLoadedByThisProcessorType, so the metadata keys must stay identical across
 * these methods. A nested Cache keeps per-part lookup tables split into a bolt set and a non-bolt
 * set.
 */
using System;
using System.Collections.Generic;
using System.IO;

using DentalBase;
using DentalBaseDotNet;
using DentalData;
using DentalServices;
using DentalConfig;
using DentalConfig.Utils;
using DentalNesting;

using DentalHelperLib;

namespace DentalProcessors
{
    public partial class LoadAttachmentProcessor : IProcessor
    {
        #region Members

        /// <summary>
        /// cache the selected jaw, so we can not only use the AxisOcclusal in a later step
        /// </summary>
        public Boolean? SelectedJawIsLower;

        /// <summary>
        /// GetInsertionAxis sets this to true when the axis it returns comes from a telescope on an
        /// implant; other return paths leave the value unchanged, and the constructor starts it at
        /// false.
        /// </summary>
        public Boolean AxisIsFromTelescope;

        /// <summary>
        /// Undo/redo state is kept separately for each jaw; the constructor creates both objects,
        /// so neither is null after construction.
        /// </summary>
        public UndoRedoControlInformation m_UndoRedoControlInformationUpperJaw;
        public UndoRedoControlInformation m_UndoRedoControlInformationLowerJaw;

        public ToothPart SourcePart;


        /// <summary>
        /// This delegate is static, so one setting is shared by every instance.
        /// LoadAttachmentMeshFromFile calls it for .drmsdfa files and throws
        /// NotImplementedException while it is null.
        /// </summary>
        [NonSerialized]
        public static FindUnlockCertificateFileNameDelegate certDel;

        #endregion

        #region LoadAttachmentProcessor

        /// <summary>
        /// constructor
        /// </summary>
        public LoadAttachmentProcessor()
            : base()
        {
            //############
            //set rules
            this.ControlTypeName = "DentalProcessorControls.LoadAttachmentProcessorControl";
            this.MultithreadAction = true;
            //############

            //init members
            this.SourcePart = null;
            m_DongleModuleID = 0;
            this.AxisIsFromTelescope = false;

            this.m_UndoRedoControlInformationLowerJaw = new UndoRedoControlInformation();
            this.m_UndoRedoControlInformationUpperJaw = new UndoRedoControlInformation();
        }
        #endregion
        #region GetForbiddenReconstructionType
        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            //no forbidden construction type
            return null;
        }
        #endregion
        #region GetModifiedParts
        /// <summary>
        /// Only Attachment parts are written by this processor; GetInputParts names MarkerTubus as
        /// its input and GetModifiedConstructionParameters names InsertionAxis as the changed
        /// parameter.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.Attachment);
        }
        #endregion
        #region GetInputParts
        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.MarkerTubus);
        }
        #endregion
        #region GetRequiredReconstructionType
        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            //this processor requires teeth with reconstruction type TelescopeCap
            return new ReconstructionTypeCollection(ReconstructionType.TelescopeCap);
        }
        #endregion
        #region GetModifiedConstructionParameters
        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            return new ConstructionParamCollection(ConstructionParam.InsertionAxis);
        }
        #endregion


        #region GetInsertionAxis

        /// <summary>
        /// Picks an axis in three stages and returns at the first hit. First, unless
        /// ignoreExistingAxes is true, it takes an attachment on an applicable tooth whose
        /// AxisOcclusal is finite and non-zero. Next it takes a telescope-on-implant axis from any
        /// tooth on the same side of the jaw. Last, it uses the normalized sum of the input parts'
        /// occlusal axes. It returns Vec3.NaN when the jaw has no applicable teeth, so callers must
        /// test for NaN.
        /// </summary>
        public Vec3 GetInsertionAxis(Boolean ignoreExistingAxes, Boolean trueIsLowerElseFalse)
        {
            List<Tooth> teethOfJaw;
            // False selects the upper jaw and true the lower jaw, the same mapping that
            // ApplicableTeethOfJaw uses.
            if (trueIsLowerElseFalse == false)
            {
                teethOfJaw = this.ApplicableTeethUpper;
            }
            else
            {
                teethOfJaw = this.ApplicableTeethLower;
            }
            if (teethOfJaw == null)
            {
                return Vec3.NaN;
            }
            // This check is also needed by the second stage, which indexes teethOfJaw[0] without a
            // further test.
            if (teethOfJaw.Count <= 0)
            {
                return Vec3.NaN;
            }


            {
                //## Find an existing attachment axis ##
                if (ignoreExistingAxes == false)
                {
                    // The first usable attachment in list order wins; attachments whose axis is
                    // NaN, infinite or zero are passed over.
                    foreach (Tooth itooth in teethOfJaw)
                    {
                        if (itooth[ToothPartType.Attachment] == null)
                        {
                            continue;
                        }
                        else if (itooth[ToothPartType.Attachment].AxisOcclusal.isNaN_Or_Infinity == true)
                        {
                            continue;
                        }
                        else if (itooth[ToothPartType.Attachment].AxisOcclusal.isZeroVector == true)
                        {
                            continue;
                        }
                        else
                        {
                            return itooth[ToothPartType.Attachment].AxisOcclusal;
                        }
                    }
                }
            }

            {
                //## Find a telescope over implant axis ##

                //find jaw of teeth
                Tooth tempTooth = teethOfJaw[0];

                // This loop walks every tooth of the jaw object, not only the applicable ones, so
                // a telescope axis can come from a tooth that this processor does not modify.
                foreach (Tooth itooth in teethOfJaw[0].Jaw.Teeth)
                {
                    // skip teeth that do not belong to the searched jaw
                    if (((tempTooth.IsLower == true)
                        &&
                        (itooth.IsLower == false))
                        ||
                        ((tempTooth.IsLower == false)
                        &&
                        (itooth.IsLower == true)))
                    {
                        // A tooth is skipped when its IsLower value differs from that of
                        // teethOfJaw[0], which keeps the search on the side that was asked for.
                        continue;
                    }
                    else
                    {
                        //##########
                        //##
                        if (itooth[ToothPartType.TelescopeOnImplant] != null)
                        {
                            // If the part's own axis is not finite, the tooth's AxisTelescope is
                            // tried instead; the first finite result ends the search and sets
                            // AxisIsFromTelescope.
                            Vec3 tempAxis = itooth[ToothPartType.TelescopeOnImplant].AxisOcclusal;
                            if (tempAxis.isNaN_Or_Infinity == true)
                            {
                                tempAxis = itooth.AxisTelescope;
                            }
                            if (tempAxis.isNaN_Or_Infinity == false)
                            {
                                this.AxisIsFromTelescope = true;
                                return tempAxis;
                            }
                            //##
                        }
                        else if (itooth.ReconstructionType == ReconstructionType.TelescopeOnImplant)
                        {
                            if ((itooth.AxisTelescope.isNaN_Or_Infinity == false)
                                &&
                                (itooth.AxisTelescope.isZeroVector == false))
                            {
                                this.AxisIsFromTelescope = true;
                                return itooth.AxisTelescope;
                            }
                        }
                        //##
                        //##########
                    }
                }
            }

            {
                //## Find the average of all input part axes ##

                Vec3 testAxis = new Vec3(0, 0, 0);
                foreach (Tooth itooth in teethOfJaw)
                {
                    // Each applicable tooth adds the occlusal axis of its input part without
                    // normalizing it. For example, (0,0,1) plus (0,1,1) gives (0,1,2), which
                    // normalizes to about (0,0.447,0.894); a longer input vector therefore pulls
                    // the result more.
                    Vec3 tempAxis = this.GetPartForInput(itooth).AxisOcclusal;
                    testAxis += tempAxis;
                }

                testAxis = testAxis.GetNormalized();
                return testAxis;
            }
        }


        #endregion


        #region ApplicableTeethOfJaw
        /// <summary>
        /// returns teeth of the jaw with the jaw associated with the flag true/false for lower/upper
        /// </summary>
        /// <returns></returns>
        public List<Tooth> ApplicableTeethOfJaw(Boolean trueForLowerJawElseUpperJaw)
        {
            // True returns the lower-jaw list and false the upper-jaw list; either list can be
            // null, as GetInsertionAxis allows for.
            if (trueForLowerJawElseUpperJaw == true)
            {
                return this.ApplicableTeethLower;
            }
            else
            {
                return this.ApplicableTeethUpper;
            }
        }
        #endregion


        #region ReloadAttachmentMatrix

        /// <summary>
        /// Puts the mesh back on the jaw matrix, then applies the matrix stored under
        /// AttachmentMatrixOnLoad relative to that placement. It returns true only when the stored
        /// matrix exists and is neither all-zero nor non-finite. On false the jaw-matrix step has
        /// already run, unless the attachment was null.
        /// </summary>
        public static Boolean ReloadAttachmentMatrix(ToothPart attachment)
        {
            if (attachment is null)
            {
                return false;
            }
            else
            {
                attachment.ApplyTransformationToMeshUsingJawMatrix();

                {
                    //apply the matrix of the attachment that was stored on load
                    Matrix4? tempMatrix = attachment.GetMeshData_Matrix4("AttachmentMatrixOnLoad");
                    // A missing key, a zero matrix or a non-finite matrix leaves the attachment at
                    // the plain jaw-matrix placement.
                    if (tempMatrix.HasValue == true)
                    {
                        Matrix4 mtmp = tempMatrix.Value;
                        if (mtmp.isZero == false && mtmp.isNaN_Or_Infinity == false)
                        {
                            attachment.ApplyTransformationToMeshRelative(tempMatrix.Value);
                            return true;
                        }
                    }
                }

                return false;
            }
        }

        #endregion


        #region PrepareAction

        /// <summary>
        /// Before the action runs, every applicable tooth that carries an attachment gets its
        /// load-time placement back. The Boolean result of ReloadAttachmentMatrix is ignored, so
        /// attachments without a usable stored matrix stay on the jaw matrix.
        /// </summary>
        public override void PrepareAction()
        {
            LogPrepareActionCall();

            //reload attachment
            foreach (Tooth itooth in this.ApplicableTeeth)
            {
                ToothPart atta = itooth[ToothPartType.Attachment];
                if (atta is null)
                {
                    // skip
                }
                else
                {
                    // AttachmentInitCurrentLoadedLibraryAttachmentMetaData writes the identity
                    // matrix when the key is missing, so attachments it has initialized take the
                    // true branch there.
                    ReloadAttachmentMatrix(atta);
                }
            }
        }
        #endregion

        #region FinalizeAction
        /// <summary>
        /// This is the counterpart of PrepareAction. Each attachment is put back on the plain jaw
        /// matrix, its axes are rebuilt from the load-time metadata, and MergePartsProcessor is
        /// removed from the processors recorded on it.
        /// </summary>
        public override void FinalizeAction()
        {
            //make sure the attachment matrix is the identity matrix everywhere
            foreach (Tooth itooth in this.ApplicableTeeth)
            {
                ToothPart atta = itooth[ToothPartType.Attachment];
                if (atta is null)
                {
                    // skip
                }
                else
                {
                    // The jaw-matrix reset comes before the axis rebuild, so the axes are
                    // recomputed on the settled placement rather than on the relative load matrix
                    // applied in PrepareAction.
                    atta.ApplyTransformationToMeshUsingJawMatrix();
                    AttachmentReinitAxesFromAttachmentMetaData(atta);
                    atta.ClearProcessorsUsed(typeof(MergePartsProcessor));
                }
            }
        }
        #endregion



        #region LoadAttachmentMeshFromFile
        /// <summary>
        /// loads the attachment mesh from a file, be it .csdfa, or .drmsdfa
        /// 
        /// Sets the filename, so its obvious which mesh came from where.
        /// 
        /// </summary>
        /// <param name="tpt"></param>
        /// <param name="scene"></param>
        /// <param name="fileName"></param>
        /// <param name="doAttachmentInitCurrentLoadedLibraryAttachmentMetaData"></param>
        /// <param name="processorThatLoadedAttachment"></param>
        /// <returns>the loaded mesh; throws on failure</returns>
        public static ToothPart LoadAttachmentMeshFromFile(ToothPartType tpt, Scene scene, String fileName, Boolean doAttachmentInitCurrentLoadedLibraryAttachmentMetaData, IProcessor processorThatLoadedAttachment)
        {
            //throws an AttachmentLibraryLockedException if the attachment is locked, other exceptions on other failures

            AttachmentLibraryLockedException lockedException = null;
            // These variables only hold the caught exception so that its message can be logged
            // before it is rethrown.
            MeshFileIOInvalidEncryptionExceptionDotNet encryptionException = null;
            Exception genericException = null;

            try
            {
                // A null, blank or nonexistent path goes to the FileNotFoundException at the end
                // of this block; the generic catch then logs it and rethrows it.
                if ((string.IsNullOrWhiteSpace(fileName) == false)
                    &&
                    (File.Exists(fileName) == true))
                {
                    // The extension is lowercased, so ".DRMSDFA" and ".drmsdfa" are treated the
                    // same.
                    String extension = Path.GetExtension(fileName).ToLowerInvariant();
                    Boolean isMsdfa = extension.EndsWith(".drmsdfa");

                    //################
                    //try to load encrypted version
                    String decryptedFileName = null;
                    ToothPart remt = null;
                    if (isMsdfa == true)
                    {
                        // The NotImplementedException raised here is not a lock condition; the
                        // generic catch logs it and rethrows it unchanged.
                        if (certDel == null)
                        {
                            throw new NotImplementedException("certDel==null");
                        }
                        else
                        {
                            // The delegate's result is passed as the last argument of
                            // LoadMeshFromFileWithCert. A blank result throws
                            // MeshFileIOInvalidEncryptionExceptionDotNet, which the catch below
                            // turns into AttachmentLibraryLockedException.
                            decryptedFileName = certDel(null, fileName);
                        }
                        if (string.IsNullOrWhiteSpace(decryptedFileName) == true)
                        {
                            //no encryption/decryption possible
                            throw new MeshFileIOInvalidEncryptionExceptionDotNet();
                        }
                        else
                        {
                            remt = new ToothPart(tpt, scene);
                            // The return code is split three ways: the invalid-encryption code
                            // means locked, any other non-zero code or a mesh with no triangles
                            // means "ErrorLoadingFile", and zero with triangles continues.
                            RetVal error = remt.LoadMeshFromFileWithCert(fileName, false, false, MeshFileFormat.Invalid_AutoDetect, decryptedFileName);
                            Boolean invalidEncryption = (error == RetVal.ERR_MESSAGE_ALREADY_GIVEN_BY_LOAD_MESH_FROM_FILE_WITH_CERT__INVALID_ENCRYPTION)
                                ? true
                                : false;
                            if (invalidEncryption)
                            {
                                //invalid encryption, the attachment is locked
                                remt?.Dispose();
                                // Each rejection path disposes the half-loaded part and clears the
                                // reference before throwing, so no loaded part escapes the method
                                // on failure.
                                remt = null;
                                throw new AttachmentLibraryLockedException(fileName);
                            }
                            else if ((error != 0) || (remt.TriangleCount == 0))
                            {
                                remt?.Dispose();
                                remt = null;
                                throw new Exception("ErrorLoadingFile");
                            }
                        }
                    }
                    else
                    {
                        // Files that are not .drmsdfa load through the ToothPart constructor. A
                        // mesh whose license forbids library use is reported as locked with the
                        // "MeshLicenseIssues" reason.
                        remt = new ToothPart(tpt, scene, fileName);
                        //reject meshes whose license forbids the use as library part
                        if (remt.IsMeshForbiddenToBeUsedForLibraryPurposesBecauseOfLicenseIssues)
                        {
                            remt?.Dispose();
                            remt = null;
                            throw new AttachmentLibraryLockedException(fileName, "MeshLicenseIssues");
                        }
                    }
                    //################

                    if (remt.TriangleCount == 0)
                    {
                        // Only parts loaded through the constructor can reach this branch with
                        // zero triangles, because empty .drmsdfa meshes were already rejected with
                        // "ErrorLoadingFile".
                        remt?.Dispose();
                        remt = null;
                        throw new Exception("EmptyAttachmentMesh");
                    }
                    else
                    {
                        //################
                        // check encryption

                        //if encrypted
                        if ((isMsdfa == true)
                            ||
                            (extension.EndsWith(".csdfa"))
                            ||
                            (extension.EndsWith(".lcsdfa")))
                        {
                            //###
                            //check license flag
                            Int32? confidentialTagActivated = remt.GetMeshData_Int("IsConfidentialActivatedFlags");
                            // For .drmsdfa, .csdfa and .lcsdfa files the stored flags must equal
                            // exactly this bit pattern. A missing value is read as 0 and so counts
                            // as locked, as does any other combination.
                            if (confidentialTagActivated.GetValueOrDefault(0) != 0b_1000_0001)
                            {
                                remt?.Dispose();
                                remt = null;
                                throw new AttachmentLibraryLockedException(fileName);
                            }
                            //###
                        }
                        //################



                        {
                            //store the hash of the file, needed to check for changes later
                            remt.HashFromFileOnLoad_StoreNow(fileName);
                        }

                        {
                            //store initial name of loaded mesh. Also needed to detect Attachments that clash with default ones, and will be reloaded from files
                            remt.FileName = fileName;
                        }


                        // FileName is assigned just above, so the metadata init can read the real
                        // path when it fills AttachmentFilename and looks up the library
                        // signature.
                        if (doAttachmentInitCurrentLoadedLibraryAttachmentMetaData == true)
                        {
                            AttachmentInitCurrentLoadedLibraryAttachmentMetaData(remt, processorThatLoadedAttachment);
                        }

                        {
                            ErrorReporting.AddSessionEvent("LoadAttachmentMeshFromFileSuccess(FileName=\"" + fileName + "\", PartType=" + tpt.ToString() + ", Processor=" + processorThatLoadedAttachment + ")");
                        }

                        return remt;
                    }
                }
                else
                {
                    throw new FileNotFoundException(fileName);
                }
            }
            catch (AttachmentLibraryLockedException ge)
            {
                // Lock exceptions are caught first, so the generic handler does not log them a
                // second time; the bare throw keeps the original stack trace.
                lockedException = ge;
                {
                    ErrorReporting.AddSessionEvent("LoadAttachmentMeshFromFileFailedBecauseLocked(FileName=\"" + fileName + "\", Exception=" + ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(lockedException) + ")");
                }
                throw;
            }
            catch (MeshFileIOInvalidEncryptionExceptionDotNet ie)
            {
                encryptionException = ie;
                {
                    ErrorReporting.AddSessionEvent("LoadAttachmentMeshFromFileFailedBecauseLocked(FileName=\"" + fileName + "\", Exception=" + ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(encryptionException) + ")");
                }
                // An exception thrown inside a catch clause is not taken by the later sibling
                // catch, so this wrapped AttachmentLibraryLockedException reaches the caller
                // directly. Callers therefore see only AttachmentLibraryLockedException for every
                // lock condition.
                throw new AttachmentLibraryLockedException(fileName, encryptionException);
            }
            catch (Exception ge)
            {
                // Every other failure is logged with its inner-exception messages and rethrown
                // unchanged.
                genericException = ge;
                {
                    ErrorReporting.AddSessionEvent("LoadAttachmentMeshFromFileFailedWithException(FileName=\"" + fileName + "\", Exception=" + ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(genericException) + ")");
                }
                throw;
            }
        }
        #endregion


        #region PreparareAttachmentTriangulation
        /// <summary>
        /// 
        /// Orients and fills a mesh so that CSG algorithms work properly.
        /// 
        /// 
        /// Can be used for all attachments, including: Abutment, Bar, Bolt, Capsule, Ierl, Ipsco, Milled
        /// 
        /// </summary>
        /// <param name="pMesh"></param>
        /// <param name="pAttachmentMatrixIfAvailable"></param>
        /// <returns></returns>
        public static unsafe RetVal PreparareAttachmentTriangulation(DentalBase.IMesh* pMesh, DentalBase.qi* pAttachmentMatrixIfAvailable)
        {
            // Forwards to the overload that takes one more Boolean, passing false.
            return PreparareAttachmentTriangulation(pMesh, pAttachmentMatrixIfAvailable, false);
        }
        #endregion
        #region PreparareAttachmentTriangulation
        /// <summary>
        /// 
        /// Orients and fills a mesh so that CSG algorithms work properly.
        /// 
        /// 
        /// Can be used for all attachments, including: Abutment, Bar, Bolt, Capsule, Ierl, Ipsco, Milled
        /// 
        /// </summary>
        /// <param name="attachment">Attachment Mesh as ToothPart</param>
        /// <returns></returns>
        public static RetVal PreparareAttachmentTriangulation(DentalData.ToothPart attachment)
        {
            // Forwards to the overload that takes one more Boolean, passing false.
            return PreparareAttachmentTriangulation(attachment, false);
        }
        #endregion

        #region RemoveIntersectionsForImplant
        /// <summary>
        /// removes all parts of an attachment mesh that clash with any another mesh,
        /// so that the attachment can only intersect the gingiva, in a pretty way
        /// </summary>
        /// <param name="toothWithImplant"></param>
        /// <param name="pAttachmentMesh"></param>
        /// <param name="isBoltType"></param>
        /// <param name="attachmentAxis"></param>
        /// <param name="screwChannelTopOnly"></param>
        /// <param name="wd"></param>
        /// <param name="cacheOrNull"></param>
        /// <returns></returns>
        public static unsafe RetVal RemoveIntersectionsForImplant(DentalData.Tooth toothWithImplant, DentalBase.IMesh* pAttachmentMesh, Boolean isBoltType, Vec3 attachmentAxis, Boolean screwChannelTopOnly, DentalBaseDotNet.AsyncOperationWatchDog wd, LoadAttachmentProcessor.Cache cacheOrNull)
        {
            // Forwards all arguments unchanged and inserts false before the watchdog argument.
            return RemoveIntersectionsForImplant(toothWithImplant, pAttachmentMesh, isBoltType, attachmentAxis, screwChannelTopOnly, false, wd, cacheOrNull);
        }
        #endregion

        #region MergeAttachmentWithPreprocessingForMinimumThicknessGingivaAndInsertion
        public static RetVal MergeAttachmentWithPreprocessingForMinimumThicknessGingivaAndInsertion(List<Tooth> teethToCheck, ToothPart attachment, ToothPart partToMergeTo, Boolean isBoltType, Double gingivaDistance, DentalBaseDotNet.AsyncOperationWatchDog wd, LoadAttachmentProcessor.Cache cacheOrNull)
        {
            // Forwards all arguments unchanged and appends false as the last argument.
            return MergeAttachmentWithPreprocessingForMinimumThicknessGingivaAndInsertion(teethToCheck, attachment, partToMergeTo, isBoltType, gingivaDistance, wd, cacheOrNull, false);
        }
        #endregion


        #region IsAttachmentBoltType
        /// <summary>
        /// A null attachment and a missing IsAttachmentBoltType value both give false; any non-zero
        /// stored value gives true.
        /// </summary>
        public static Boolean IsAttachmentBoltType(DentalData.ToothPart attachment)
        {
            if (attachment is null)
            {
                return false;
            }
            else
            {
                return attachment.GetMeshData_Int("IsAttachmentBoltType").GetValueOrDefault(0) == 0 ? false : true;
            }
        }
        #endregion
        #region SetAttachmentBoltType
        /// <summary>
        /// Writes 1 or 0, then resets the colours by part type, and only after that paints bolts
        /// red; reversing these steps would let the type colour overwrite the red.
        /// </summary>
        public static void SetAttachmentBoltType(DentalData.ToothPart attachment, Boolean onOff)
        {
            if (attachment is not null)
            {
                attachment.SetMeshData_Int("IsAttachmentBoltType", (onOff == false) ? 0 : 1);
                attachment.SetColorAndOpacityByType();
                if (onOff == true)
                {
                    attachment.SetColorDiffuseAndSpecular(System.Drawing.Color.Red);
                }
            }
        }
        #endregion




        #region AttachmentInitCurrentLoadedLibraryAttachmentMetaData
        /// <summary>
        /// initializes the meta data of a loaded library attachment
        /// </summary>
        /// <param name="att"></param>
        public void AttachmentInitCurrentLoadedLibraryAttachmentMetaData(DentalData.ToothPart att)
        {
            // The instance overload records this processor as the loader.
            AttachmentInitCurrentLoadedLibraryAttachmentMetaData(att, this);
        }


        /// <summary>
        /// Stamps load-time metadata on a loaded attachment and does nothing for a null or empty
        /// mesh. Most keys are written only when they are missing or invalid, so later calls keep
        /// the first values; the occlusal and mesial axes at the end are reassigned on every call.
        /// The order matters, because the oriented-box step reads the axis keys with .Value and so
        /// depends on the axis defaults being written earlier.
        /// </summary>
        public static void AttachmentInitCurrentLoadedLibraryAttachmentMetaData(DentalData.ToothPart att, DentalHelperLib.IProcessor processorThatLoadedAttachment)
        {
            BarProfileFileXML.AttachmentLibraryEntry bpfxml = null;

            String filename = null;
            bpfxml = null;

            Exception ieExc = null;


            if ((att is not null)
                &&
                (att.TriangleCount != 0))
            {


                //store if processor, and which processor reloaded, so we can recognize this attachment later, and in case of live editing, compare only the live edit, and then replace with the latest used default attachment
                if (processorThatLoadedAttachment != null)
                {
                    // The full type name stored here is what
                    // WasThisAttachmentLoadedByThisProcessorType compares against. "None" marks an
                    // attachment that was loaded without a processor.
                    att.SetProcessorsUsed(processorThatLoadedAttachment.GetType());
                    {
                        String tmpstr = processorThatLoadedAttachment.GetType().ToString();
                        att.SetMeshData_String("AttachmentLoadedByProcessor", tmpstr);
                    }
                }
                else
                {
                    att.SetMeshData_String("AttachmentLoadedByProcessor", "None");
                }


                {
                    //was never initialized? initialize!
                    Vec3? tmp = att.GetMeshData_Direction("AttachmentAxisZOnLoad", true);
                    // The X and Y axis defaults are written only when the Z axis is missing or
                    // non-finite; an existing Z axis leaves all three keys as they are.
                    if (tmp.GetValueOrDefault(Vec3.NaN).isNaN_Or_Infinity)
                    {
                        att.SetMeshData_Direction("AttachmentAxisXOnLoad", Vec3.AxisX, false, false);
                        att.SetMeshData_Direction("AttachmentAxisYOnLoad", Vec3.AxisY, false, false);
                        att.SetMeshData_Direction("AttachmentAxisZOnLoad", Vec3.AxisZ, false, false);
                    }
                }


                {
                    //location of the attachment
                    Vec3? attachmentLocationOriginal = att.GetMeshData_Point("AttachmentLocationOnLoad", true);
                    // The location is computed once. If the ray along the local Z axis misses the
                    // mesh in either direction, the world location is moved to the nearest mesh
                    // point. The result is then stored in the attachment's local coordinates.
                    if (attachmentLocationOriginal.GetValueOrDefault(Vec3.NaN).isNaN_Or_Infinity)
                    {
                        //not initialized yet

                        //the location of the attachment in World coordinates
                        Vec3 locationWorld = att.Location;

                        //ray along the local Z axis of the attachment
                        Ray attachmentLocationLocalZ = new Ray
                                                            (
                                                                locationWorld,
                                                                att.MatrixToWorld.MultDirMatrix(Vec3.AxisZ)
                                                            );

                        //###
                        //if rays in both directions of the Z axis hit the mesh, keep the location,
                        //otherwise use the nearest point of the mesh
                        if ((null == att.findRayIntersection(attachmentLocationLocalZ, 0.0, Double.MaxValue))
                            ||
                            (null == att.findRayIntersection(-attachmentLocationLocalZ, 0.0, Double.MaxValue)))
                        {
                            // If no nearest point is found, the unmodified att.Location is kept.
                            DentalBaseDotNet.ObjectPartInfo opi = att.findNearestPoint(locationWorld);
                            if (opi != null)
                            {
                                locationWorld = opi.LocationGlobal;
                            }
                        }
                        //###

                        Vec3 attachmentLocation = att.MatrixFromWorld * locationWorld;

                        att.SetMeshData_Point("AttachmentLocationOnLoad", attachmentLocation, false);
                    }
                }


                {
                    //matrix of attachment
                    Matrix4? tmp = att.GetMeshData_Matrix4("AttachmentMatrixOnLoad");
                    // A missing, zero or non-finite matrix becomes the identity, which makes
                    // ReloadAttachmentMatrix return true and apply no extra offset.
                    if ((tmp.GetValueOrDefault(Matrix4.Zero).isZero == true)
                        ||
                        (tmp.GetValueOrDefault(Matrix4.Zero).isNaN_Or_Infinity == true))
                    {
                        //not initialized yet
                        att.SetMeshData_Matrix4("AttachmentMatrixOnLoad", Matrix4.Identity);
                    }
                }

                {
                    //m_AttachmentZeroOnLoad
                    Vec3? tmp = att.GetMeshData_Point("AttachmentZeroOnLoad", true);
                    if (tmp.GetValueOrDefault(Vec3.NaN).isNaN_Or_Infinity)
                    {
                        //not initialized yet

                        //store m_AttachmentZeroOnLoad, the attachments matrix center by zero
                        Vec3 zero = new Vec3(0, 0, 0);
                        // Transforming the world origin with MatrixFromWorld gives the position of
                        // the world origin in the attachment's local frame.
                        Vec3 attachmentZero = att.MatrixFromWorld * zero;
                        att.SetMeshData_Point("AttachmentZeroOnLoad", attachmentZero, true);
                    }
                }

                {
                    //m_AttachmentCenterOnLoad
                    Vec3? tmp = att.GetMeshData_Point("AttachmentCenterOnLoad", true);
                    // Unlike AttachmentLocationOnLoad, which is stored in local coordinates, the
                    // center is stored in world coordinates straight from att.Location.
                    if (tmp.GetValueOrDefault(Vec3.NaN).isNaN_Or_Infinity)
                    {
                        //not initialized yet
                        att.SetMeshData_Point("AttachmentCenterOnLoad", att.Location, true);
                    }
                }

                {
                    //store the oriented bounding box at the time of loading, so its consistent later

                    //it stores the O-Box in the attachment coordinates, built from the XY bounding box
                    //along the Z and X axes of the attachment

                    Vec3? tmp = att.GetMeshData_Point("AttachmentOBoxOnLoad", true);
                    // The box is built in world space from the stored Z and X axes, then
                    // transformed to local coordinates before it is stored, so it stays consistent
                    // when the attachment moves later.
                    if (tmp.GetValueOrDefault(Vec3.NaN).isNaN_Or_Infinity)
                    {
                        //not initialized yet

                        //## OBox doesn't contain an axis itself, so we use the stored axes of the attachment ##
                        Vec3 axis_X = att.GetMeshData_Direction("AttachmentAxisXOnLoad", true).Value;
                        Vec3 axis_Z = att.GetMeshData_Direction("AttachmentAxisZOnLoad", true).Value;


                        //## we want the O-Box information to be in the coordinates of the XY bounding box ##
                        OBox3 orientedBoundingBOX = att.GetBoundingBoxO_XY(axis_Z, axis_X);
                        {
                            //## transform the bounding box into local coordinates of the attachment ##
                            Matrix4 worldToLocal = att.MatrixFromWorld;

                            att.SetMeshData_OBox3("AttachmentOBoxOnLoad", orientedBoundingBOX.GetTransformed(worldToLocal));
                        }
                    }
                }


                // File information is filled in only while AttachmentFilename is empty. If
                // att.FileName is also empty, an empty value is stored, and this block runs again
                // on the next call.
                if (string.IsNullOrEmpty(att.GetMeshData_String("AttachmentFilename")) == true)
                {
                    filename = att.FileName;
                    if (string.IsNullOrEmpty(filename) == false)
                    {
                        //init file signature and attachment allow scaling status

                        //reset
                        att.SetMeshData_String("AttachmentFileSignature", null);

                        // The signature and scaling values are cleared first, so a failed library
                        // lookup leaves both unset rather than holding values from before.
                        att.SetMeshData_Int("AttachmentAllowScaling", null);

                        try
                        {
                            bool userBreak = false;
                            // A user break becomes a UserBreakException, but the catch below takes
                            // it as well; it is reported, and the method carries on with the path
                            // handling.
                            bpfxml = BarLibrary.GetAttachmentInfos(filename, false, out userBreak);
                            if (userBreak == true)
                            {
                                throw new UserBreakException();
                            }
                            if (bpfxml is not null)
                            {
                                if (string.IsNullOrEmpty(bpfxml.Signature) == false)
                                {
                                    att.SetMeshData_String("AttachmentFileSignature", bpfxml.Signature);
                                }
                                else
                                {
                                    att.SetMeshData_String("AttachmentFileSignature", bpfxml.Signature);
                                }
                                // If the library entry does not specify scaling, the application
                                // default is stored.
                                att.SetMeshData_Int("AttachmentAllowScaling", (bpfxml.AllowScaling).GetValueOrDefault(DentalData.Config.ApplicationSettings.AttachmentLibraryAllowScalingDefault));
                            }
                        }
                        catch (Exception ie)
                        {
                            ieExc = ie;

                            ErrorReporting.HandleException(ieExc, true);
                        }

                        //try to make the file relative if it lies within a certain subdirectory
                        try
                        {
                            // Only rooted paths are passed to LibDir_MakePathRelativeTo. Any
                            // failure there leaves the absolute path, which is then stored as it
                            // is.
                            if (Path.IsPathRooted(filename) == true)
                            {
                                DentalData.Config.ApplicationSettings.LibDir_MakePathRelativeTo(ref filename, null);
                            }
                        }
                        catch (Exception)
                        {
                            //keep the path as it is
                        }
                    }

                    att.SetMeshData_String("AttachmentFilename", filename);
                }



                //those are always initialized based on the Z and X axes
                {
                    // These axes are reassigned on every call from the stored Z and X directions,
                    // normalized, and fall back to the unit axes when the keys are missing.
                    att.AxisOcclusal = att.GetMeshData_Direction("AttachmentAxisZOnLoad", true).GetValueOrDefault(Vec3.AxisZ).GetNormalized();
                }
                {
                    att.AxisMesial = att.GetMeshData_Direction("AttachmentAxisXOnLoad", true).GetValueOrDefault(Vec3.AxisX).GetNormalized();
                }
            }
        }
        #endregion





        #region AttachmentReinitAxesFromAttachmentMetaData
        /// <summary>
        /// Restores the occlusal and mesial axes from the load-time directions. A missing key falls
        /// back to the zero vector, and the checks keep the current axis whenever the normalized
        /// value is non-finite or zero.
        /// </summary>
        public static void AttachmentReinitAxesFromAttachmentMetaData(ToothPart att)
        {
            if (att is null)
            {
                return;
            }

            {
                Vec3 tempaOcclusal = att.GetMeshData_Direction("AttachmentAxisZOnLoad", true).GetValueOrDefault(new Vec3(0, 0, 0));
                Vec3 tempOcclusal = tempaOcclusal.GetNormalized();
                if (!tempOcclusal.isNaN_Or_Infinity && !tempOcclusal.isZeroVector)
                {
                    att.AxisOcclusal = tempOcclusal;
                }
            }
            // The mesial axis is replaced only when the current one is already finite and
            // non-zero; an attachment with an unset mesial axis keeps it unset.
            if ((att.AxisMesial.isNaN_Or_Infinity == false)
                &&
                (att.AxisMesial.isZeroVector == false))
            {
                Vec3 tempaMesial = att.GetMeshData_Direction("AttachmentAxisXOnLoad", true).GetValueOrDefault(new Vec3(0, 0, 0));
                Vec3 tempMesial = tempaMesial.GetNormalized();
                if (!tempMesial.isNaN_Or_Infinity && !tempMesial.isZeroVector)
                {
                    att.AxisMesial = tempMesial;
                }
            }
        }
        #endregion




        #region StoreMergedAttachmentInformationIntoMetaData
        /// <summary>
        /// 
        /// </summary>
        /// <param name="pTargetMesh">the owner of the meta data</param>
        /// <param name="pMeshThatMightAlreadyContainMergedAttachments"></param>
        /// <param name="includeNonMergedInformation">normally, we are only interested in merged attachments, so that including an attachment again doesn't change the surface in the indicated areas. Some functions though also have to include non-merged attachments, like the nesting algorithm.</param>
        /// <param name="includeNonMergedInformationWasSubtract">in case of true, retrieves the markers for non-merged attachments. In case of false, retrieves the markers for merged attachments. Please note that the markers are then false for all non-merged and for all bar elements, but still true for implant attachments (including the implant axis)</param>
        /// <returns></returns>
        public static unsafe RetVal StoreMergedAttachmentInformationIntoMetaData(DentalData.ToothPart pTargetMesh, DentalData.ToothPart pMeshThatMightAlreadyContainMergedAttachments, Boolean includeNonMergedInformation, Boolean includeNonMergedInformationWasSubtract)
        {
            //include the attachments in their proper positions by using their attachment axes
            DentalBase.IMesh* pAttachmentsOnTargetMesh = (DentalBase.IMesh*)pMeshThatMightAlreadyContainMergedAttachments.GetMesh();
            // Both parts hand over their native meshes. The target's mesh is the first native
            // argument and receives the information; the second supplies the merged attachments.
            DentalBase.IMesh* pMesh = (DentalBase.IMesh*)pTargetMesh.GetMesh();
            // The native status code is cast to RetVal and returned without any checks.
            return (RetVal)AttachmentMetaDataNative.StoreMergedAttachmentInformation(pMesh, pAttachmentsOnTargetMesh, includeNonMergedInformation, includeNonMergedInformationWasSubtract);
        }
        #endregion

        #region RemoveMergedAttachmentInformationFromMetaDataThatAreTooFarAway
        /// <summary>
        /// 
        /// </summary>
        /// <param name="pTargetMesh">the owner of the meta data</param>
        /// <returns></returns>
        public static unsafe int RemoveMergedAttachmentInformationFromMetaDataThatAreTooFarAway(DentalData.ToothPart pTargetMesh)
        {
            DentalBase.IMesh* pMesh = (DentalBase.IMesh*)pTargetMesh.GetMesh();
            // The native integer result is returned unchanged.
            return AttachmentMetaDataNative.RemoveMergedAttachmentInformationTooFarAway(pMesh);
        }
        #endregion




        #region WasThisAttachmentLoadedByThisProcessorType
        public Boolean? WasThisAttachmentLoadedByThisProcessorType(ToothPart att)
        {
            return LoadAttachmentProcessor.WasThisAttachmentLoadedByThisProcessorType(att, this);
        }
        #endregion
        #region WasThisAttachmentLoadedByThisProcessorType
        /// <summary>
        /// Returns null when the attachment is null or carries no loader key, for example a mesh
        /// that never went through the metadata init. "None" matches only a null processor.
        /// Otherwise the full type names must be equal, so an instance of a subclass does not match
        /// an attachment loaded by its base class.
        /// </summary>
        public static Boolean? WasThisAttachmentLoadedByThisProcessorType(ToothPart att, IProcessor processor)
        {
            if (att == null)
            {
                return null;
            }
            else
            {
                String tmp = att.GetMeshData_String("AttachmentLoadedByProcessor");

                if (string.IsNullOrEmpty(tmp) == true)
                {
                    //can happen when using external mesh
                    return null;
                }
                else if (tmp == "None")
                {
                    //loaded without a processor
                    return processor is null;
                }
                else
                {
                    // If the attachment was loaded by a processor, a null processor argument
                    // does not match.
                    return (processor is not null) && (processor.GetType().ToString() == tmp);
                }
            }
        }

        /// <summary>
        /// A null part returns 0. Otherwise a stored AttachmentAllowScaling value wins. Without
        /// one, a part that has a real file name gets the application default, while an empty name
        /// or the "uninitialized_string" marker gets NotPossible.
        /// </summary>
        public static Int32 GetAllowUserScaleFromMetaData(ToothPart tp)
        {
            if (tp == null)
            {
                //error!
                return 0;
            }
            int fallback = (string.IsNullOrEmpty(tp.FileName) == false) && (tp.FileName != "uninitialized_string") ? DentalData.Config.ApplicationSettings.AttachmentLibraryAllowScalingDefault : (int)AttachmentAllowScaling.NotPossible;

            return tp.GetMeshData_Int("AttachmentAllowScaling").GetValueOrDefault(fallback);
        }


        #endregion



        #region Dispose

        private void DestroyManagedResources()
        {
            ReleaseUnmanagedResources();
        }

        /// <summary>
        /// Both paths release the unmanaged resources, the managed path doing so through
        /// DestroyManagedResources. base.Dispose runs in a finally block, so the base class is
        /// still disposed if the release throws.
        /// </summary>
        protected override void Dispose(Boolean calledFromDisposingMethod)
        {
            if (calledFromDisposingMethod == true)
            {
                try
                {
                    DestroyManagedResources();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    ReleaseUnmanagedResources();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
        #endregion

        #region Cache
        public partial class Cache : IDisposable
        {
            /// <summary>
            /// There are three lookup tables in two sets keyed by ToothPart: the _difference set
            /// serves bolt attachments and the _union set serves the others, selected through the
            /// accessor methods below.
            /// </summary>
            internal readonly Dictionary<ToothPart, ViewerObject> specialMinThicknessMarkerCache_union;
            internal readonly Dictionary<ToothPart, ViewerObject> specialMinThicknessTubus_union;
            internal readonly Dictionary<ToothPart, ViewerObject> adaptToGingivaMesh_union;
            internal readonly Dictionary<ToothPart, ViewerObject> specialMinThicknessMarkerCache_difference;
            internal readonly Dictionary<ToothPart, ViewerObject> specialMinThicknessTubus_difference;
            internal readonly Dictionary<ToothPart, ViewerObject> adaptToGingivaMesh_difference;


            /// <summary>
            /// This is a raw native mesh pointer that stays null from construction until it is
            /// assigned; it is not managed by the garbage collector.
            /// </summary>
            internal unsafe DentalBase.IMesh* biteSplintBottomCutOut;

            #region Dispose

            protected virtual void Dispose(
                Boolean calledFromDisposingMethod
                )
            {
                if (calledFromDisposingMethod)
                {
                    ReleaseUnmanagedResources();
                }
                else
                {
                    ReleaseUnmanagedResources();
                }
                return;
            }

            #endregion

            /// <summary>
            /// True selects the _difference table and false the _union table; the two accessors
            /// that follow use the same mapping.
            /// </summary>
            internal Dictionary<ToothPart, ViewerObject> specialMinThicknessMarkerCache(Boolean isBolt)
            {
                return (isBolt == true)
                    ? (this.specialMinThicknessMarkerCache_difference)
                    : (this.specialMinThicknessMarkerCache_union);
            }
            internal Dictionary<ToothPart, ViewerObject> specialMinThicknessTubus(Boolean isBolt)
            {
                return (isBolt == true)
                    ? (this.specialMinThicknessTubus_difference)
                    : (this.specialMinThicknessTubus_union);
            }
            internal Dictionary<ToothPart, ViewerObject> adaptToGingivaMesh(Boolean isBolt)
            {
                return (isBolt == true)
                    ? (this.adaptToGingivaMesh_difference)
                    : (this.adaptToGingivaMesh_union);
            }
            

            /// <summary>
            /// All six tables are created here and are readonly, so they are never replaced, only
            /// filled or emptied.
            /// </summary>
            public unsafe Cache()
            {
                this.specialMinThicknessMarkerCache_union = new Dictionary<ToothPart, ViewerObject>();
                this.specialMinThicknessTubus_union = new Dictionary<ToothPart, ViewerObject>();
                this.adaptToGingivaMesh_union = new Dictionary<ToothPart, ViewerObject>();
                this.specialMinThicknessMarkerCache_difference = new Dictionary<ToothPart, ViewerObject>();
                this.specialMinThicknessTubus_difference = new Dictionary<ToothPart, ViewerObject>();
                this.adaptToGingivaMesh_difference = new Dictionary<ToothPart, ViewerObject>();
                this.biteSplintBottomCutOut = null;
            }
            #region Dispose

            /// <summary>
            /// GC.SuppressFinalize is called after Dispose(true), and GC.KeepAlive keeps this
            /// instance reachable until the disposal call has finished.
            /// </summary>
            public void Dispose()
            {
                this.Dispose(true);
                GC.SuppressFinalize(this);
                GC.KeepAlive(this);
            }

            #endregion
        }
        #endregion
    }
}
