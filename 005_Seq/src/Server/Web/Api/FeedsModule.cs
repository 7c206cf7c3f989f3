/*
 * Maps stored package feed documents to and from their wire entities under the feeds path, and
 * checks name and location on both create and update. Passwords arrive only as NewPassword and are
 * encrypted before storage, and ToEntity does not copy them back out.
 */
using System;
using Nancy;
using Seq.Api.Model;
using Seq.Api.Model.Feeds;
using Seq.Server.Data.Documents.Feeds;
using Seq.Server.Features.Encryption;

namespace Seq.Server.Web.Api
{
    class FeedsModule : EntityResourceModule<NuGetFeedEntity, NuGetFeed>
    {
        readonly Lazy<IPortableEncryption> _encryption;

        public FeedsModule(Lazy<IPortableEncryption> encryption) : 
            base("feeds")
        {
            _encryption = encryption;
        }

        protected override NuGetFeedEntity ToEntity(NuGetFeed document)
        {
            var entity = base.ToEntity(document);
            entity.Name = document.Name;
            entity.Location = document.Location;
            entity.Username = document.Username;

            return entity;
        }

        protected override NuGetFeed ToNewDocument(NuGetFeedEntity entity)
        {
            var document = new NuGetFeed(entity.Name, entity.Location);
            ToExistingDocument(entity, document);

            return document;
        }

        /// <summary>
        /// Both creation and edits come through here. On creation the constructor has already set
        /// name and location, and they are validated and reassigned here.
        /// </summary>
        protected override void ToExistingDocument(NuGetFeedEntity entity, NuGetFeed document)
        {
            if (string.IsNullOrWhiteSpace(entity.Name))
                throw new BadRequestException("A feed name is required.", HttpStatusCode.BadRequest);
            if (string.IsNullOrWhiteSpace(entity.Location))
                throw new BadRequestException("A feed location is required.", HttpStatusCode.BadRequest);

            document.Name = entity.Name;
            document.Location = entity.Location;
            document.Username = entity.Username;

            // A non-empty NewPassword replaces the stored password in encrypted form. An empty one
            // with no username clears it. An empty one with a username keeps the existing
            // password, so edits need not resend it.
            if (!string.IsNullOrEmpty(entity.NewPassword))
            {
                document.Password = _encryption.Value.Encrypt(entity.NewPassword);
            }
            else if (string.IsNullOrEmpty(entity.Username))
            {
                document.Password = null;
            }
        }
    }
}
