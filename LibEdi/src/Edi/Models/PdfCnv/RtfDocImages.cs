/*
 * Turns request signature images into display items. RefreshImages clears its list and keeps only
 * images whose Drfo matches an EDRPOU or DRFO of a signer certificate. The matching signer and the
 * image's IsOwnerSign flag decide whether each image is incoming or outgoing. PrepareForDisplay
 * maps the stored entries to ReportSignerItem, so RefreshImages must run first. RtfSidesTable
 * holds the field names of table TAB9000.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Drawing.Imaging;
using Edi.Models.Xchg;
using MELVILIA.DocEngine;

namespace Edi.Models.PdfCnv {
    internal class RtfDocImages {
        /// <summary>
        /// Equals compares Drfo, the Image reference, SignState, IsStamp, Route and Side; Name,
        /// PosName and Data are left out.
        /// </summary>
        [Serializable]
        public class SignImageInfo {
            public String Drfo;
            public String Name;
            public byte[] Data;
            public Bitmap Image;
            public DocSignState SignState;
            public bool IsStamp;
            public String PosName;
            public RTFDocRoute Route;
            public int? Side;

            public SignImageInfo() {
            }

            public SignImageInfo(bool isStamp, Bitmap image, DocSignState signState, String signerName, String drfo, String posName) {
                IsStamp = isStamp;
                Image = image;
                SignState = signState;
                Name = signerName;
                Drfo = drfo;
                PosName = posName;
            }

            public override bool Equals(object obj) {
                // The exact type check keeps instances of derived types from comparing equal.
                if (obj == null || GetType() != obj.GetType()) {
                    return false;
                }
                SignImageInfo other = (SignImageInfo)obj;
                return Drfo == other.Drfo
                    && Image == other.Image
                    && SignState == other.SignState
                    && IsStamp == other.IsStamp
                    && Route == other.Route
                    && Side == other.Side;
            }

        }

        public enum RTFDocRoute
        {
            Undefined,
            Incoming,
            Outgoing,
        }

        protected const String IMAGEFIELD = "IMAGEFIELD";
        protected const String MN_IMAGEFIELD = "MAINIMAGEFIELD";
        protected const String MN_POSNAME = "MAINPOSNAME";
        /// <summary>
        /// Rebuilt by each RefreshImages call and read by PrepareForDisplay.
        /// </summary>
        protected List<SignImageInfo> _UnboundImages = new List<SignImageInfo>();
        protected const Int32 ROT_PI_DIV = 15;

        public RtfDocImages() {
        }

        public void RefreshImages(String firmEdrpou, List<SignIfoItem> signers, List<PtnSignImage> reqSignImages) {
            // Clearing before the null check means a call with null arguments leaves the list
            // empty.
            _UnboundImages.Clear();
            if (reqSignImages == null || firmEdrpou == null || signers == null) {
                return;
            }

            List<PtnSignImage> reqSignImagesTmp = new List<PtnSignImage>();
            foreach (PtnSignImage img in reqSignImages) {
                reqSignImagesTmp.Add(img);
            }

            foreach (PtnSignImage reqSignImage in reqSignImagesTmp) {
                RTFDocRoute docRoute = RTFDocRoute.Undefined;
                // The first signer whose certificate EDRPOU or DRFO equals the image's Drfo
                // decides the route. A set IsOwnerSign wins: non-zero gives Outgoing and zero
                // gives Incoming. Otherwise a signer matching firmEdrpou gives Outgoing, and any
                // other match gives Incoming.
                foreach (SignIfoItem signer in signers) {
                    if (!signer.CertInfo.HasValue) {
                        continue;
                    }
                    if (signer.CertInfo.Value.EDRPOU != reqSignImage.Drfo &&
                        signer.CertInfo.Value.DRFO != reqSignImage.Drfo) {
                        continue;
                    }
                    if (reqSignImage.IsOwnerSign.HasValue) {
                        docRoute = reqSignImage.IsOwnerSign.Value != 0 ? RTFDocRoute.Outgoing : RTFDocRoute.Incoming;
                        break;
                    }
                    if (signer.CertInfo.Value.EDRPOU == firmEdrpou || signer.CertInfo.Value.DRFO == firmEdrpou) {
                        docRoute = RTFDocRoute.Outgoing;
                        break;
                    }
                    docRoute = RTFDocRoute.Incoming;
                    break;
                }
                // Images with no matching signer are dropped.
                if (docRoute == RTFDocRoute.Undefined) {
                    continue;
                }
                SignImageInfo sii = new SignImageInfo();
                sii.SignState = (DocSignState)reqSignImage.SignState;
                // IsStamp comes from the raw state value 2, while PrepareForDisplay derives its
                // own IsStamp from SignState == DocSignState.SignStamp.
                sii.IsStamp = reqSignImage.SignState == 2;
                sii.Drfo = reqSignImage.Drfo;
                sii.Name = reqSignImage.SignerName;
                sii.PosName = reqSignImage.SignerPosName;
                sii.Data = reqSignImage.Body;
                sii.Route = docRoute;
                // A missing side is stored as -1.
                sii.Side = reqSignImage.Side ?? -1;
                _UnboundImages.Add(sii);
            }
        }

        public List<ReportSignerItem> PrepareForDisplay() {
            List<ReportSignerItem> res = new List<ReportSignerItem>();
            foreach (SignImageInfo signInfo in _UnboundImages) {
                res.Add(new ReportSignerItem() {
                    ImageData = signInfo.Data,
                    IsStamp = signInfo.SignState == DocSignState.SignStamp,
                    SignerName = signInfo.Name,
                    PosName = signInfo.PosName,
                    IsOutgoing = signInfo.Route == RTFDocRoute.Outgoing,
                    Side = signInfo.Side ?? -1
                });
            }
            return res;
        }
    }
    
    /// <summary>
    /// EDRPOU and DEPT match PRtfDoc's ROUTE_TABLE constants, and "TAB9000" is ROUTE_TABLE_NUM with
    /// the "TAB" prefix.
    /// </summary>
    internal class RtfSidesTable {
        public const String SidesEDRPOUName = "DOCROUTE_EDRPOU";
        public const String SidesDEPTName = "DOCROUTE_DEPT";
        public const String SidesOrgName = "DOCROUTE_NAME";
        public const String SidesINNName = "DOCROUTE_INN";
        public const String SidesPosition = "DOCROUTE_POSITION";
        public const String SidesTableName = "TAB9000";
    }
}
