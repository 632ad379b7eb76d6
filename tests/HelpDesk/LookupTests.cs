/*
 * Tests for lookup entities: categories, closure classifications, origins, country regions,
 * languages, items, owner info, widgets and attachments. Each test builds entities through the
 * container, saves them with the DatabaseTest helpers and often calls UnitOfWork.Restart before
 * reading, so values come back through a new session. The tests then check repository queries (tag
 * filter, deleted filter, ordered by name, by name, by GUID) and validation messages. Tagging and
 * soft deleting happen before the queries that depend on them.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using NUnit.Framework;
using Renridor.ServiceDesk.HelpDesk;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Localization;

namespace Renridor.ServiceDesk.Tests.HelpDesk
{
    [TestFixture]
    public class LookupTests : DatabaseTest
    {
        /// <summary>
        /// Creates an unsaved entity and sets its public Name property by reflection, so one helper
        /// serves every named type. Callers can validate the result unsaved or pass it to Save. If
        /// T had no Name property, GetProperty would return null and the call would throw
        /// NullReferenceException.
        /// </summary>
        private T NewNamed<T>(string name) where T : IEntity, INamedEntity
        {
            T entity = Container.CreateEntity<T>();
            typeof (T).GetProperty("Name").SetValue(entity, name, null);
            return entity;
        }

        [Test]
        public void CategoriesListByTheUsersTagWithTheirParent()
        {
            // The child's name starts with "a" and the parent's with "b". The expected order
            // below, child then parent, matches those leading letters.
            string tag = Unique("tag");
            Category parent = Save(NewNamed<Category>(Unique("b parent")));
            Category child = NewNamed<Category>(Unique("a child"));
            child.Parent = parent;
            Save(child);
            // Both categories carry the same tag, so the filter must return both rows, not just
            // the top-level one.
            Tag(2, EntityType.Category, parent.ID, tag);
            Tag(2, EntityType.Category, child.ID, tag);

            // A new session makes the query and the Parent reference load from the database
            // instead of reusing the instances saved above.
            UnitOfWork.Restart();
            IQueryResult tagged = Container.Resolve<CategoryRepository>().GetByFilter(Filter("tag", tag));

            CollectionAssert.AreEqual(new[] { child.ID, parent.ID }, IDs(tagged));
            // Index 0 is the child, per the previous assertion. Its Parent must resolve to the
            // saved parent's ID.
            Assert.AreEqual(parent.ID, ((Category) tagged[0]).Parent.ID);
        }

        [Test]
        public void TagFilterKeepsTheUsersTagsOfTheListsTypeAndMaxResultsCuts()
        {
            string tag = Unique("tag");
            Category mine = Save(NewNamed<Category>(Unique("mine")));
            Category other = Save(NewNamed<Category>(Unique("other")));
            Category deleted = Save(NewNamed<Category>(Unique("deleted")));
            // Only mine is a plain match. Deleted is tagged but soft-deleted below. Other is
            // tagged with 1 instead of 2 as first argument, and also under EntityType.Origin.
            // Neither of those tags may bring it into the category list.
            Tag(2, EntityType.Category, mine.ID, tag);
            Tag(2, EntityType.Category, deleted.ID, tag);
            Tag(1, EntityType.Category, other.ID, tag);
            Tag(2, EntityType.Origin, other.ID, tag);
            SoftDelete(deleted);

            CategoryRepository repository = Container.Resolve<CategoryRepository>();
            CollectionAssert.AreEqual(new[] { mine.ID }, IDs(repository.GetByFilter(Filter("tag", tag))));
            // The padded value still finds the deleted category, which shows the filter trims the
            // tag. GetDeletedByFilter returns only soft-deleted rows, so mine is absent.
            CollectionAssert.AreEqual(new[] { deleted.ID }, IDs(repository.GetDeletedByFilter(Filter("tag", " " + tag + " "))));
            // A blank tag does not empty the result, and maxresults caps it. With at least mine
            // present, the count is exactly 1.
            Assert.AreEqual(1, repository.GetByFilter(Filter("tag", " ", "maxresults", "1")).Count);
            // GetOrderedByName lists live categories only: the soft-deleted one must be missing.
            long[] ordered = IDs(repository.GetOrderedByName());
            CollectionAssert.Contains(ordered, mine.ID);
            CollectionAssert.DoesNotContain(ordered, deleted.ID);
            // A non-numeric maxresults is parsed, not ignored, so the call throws FormatException.
            Assert.Throws<FormatException>(() => repository.GetByFilter(Filter("maxresults", "many")));
        }

        [Test]
        public void CategoryNameMustBeUniqueAmongLiveCategories()
        {
            Category first = Save(NewNamed<Category>(Unique("Printers")));
            Category deleted = Save(NewNamed<Category>(Unique("Scanners")));
            SoftDelete(deleted);

            // A new category reusing a live name gets PropertyAlreadyExist. The saved category
            // validates clean because it does not clash with itself. A name held only by a
            // soft-deleted category is free again. The deleted entity itself reports
            // CannotSaveOrDeleteDeletedEntity instead.
            string taken = Message(CommonValidationLabels.PropertyAlreadyExist, "Category name");
            CollectionAssert.Contains(Errors(NewNamed<Category>(first.Name)), taken);
            CollectionAssert.IsEmpty(Errors(first));
            CollectionAssert.IsEmpty(Errors(NewNamed<Category>(deleted.Name)));
            CollectionAssert.Contains(Errors(deleted), Message(CommonValidationLabels.CannotSaveOrDeleteDeletedEntity));
        }

        [Test]
        public void ClosureClassificationsAndOriginsListByTagAndDeletedState()
        {
            string tag = Unique("tag");
            ClosureClassification solved = Save(NewNamed<ClosureClassification>(Unique("Solved")));
            ClosureClassification dropped = Save(NewNamed<ClosureClassification>(Unique("Dropped")));
            Origin phone = Save(NewNamed<Origin>(Unique("Phone")));
            Origin fax = Save(NewNamed<Origin>(Unique("Fax")));
            // Both types are tagged and one of each is soft-deleted. Each repository must split
            // live from deleted rows and ignore tags of the other entity type.
            Tag(2, EntityType.ClosureClassification, solved.ID, tag);
            Tag(2, EntityType.ClosureClassification, dropped.ID, tag);
            Tag(2, EntityType.Origin, phone.ID, tag);
            Tag(2, EntityType.Origin, fax.ID, tag);
            SoftDelete(dropped);
            SoftDelete(fax);

            ClosureClassificationRepository classifications = Container.Resolve<ClosureClassificationRepository>();
            CollectionAssert.AreEqual(new[] { solved.ID }, IDs(classifications.GetByFilter(Filter("tag", tag))));
            CollectionAssert.AreEqual(new[] { dropped.ID }, IDs(classifications.GetDeletedByFilter(Filter("tag", tag))));
            CollectionAssert.Contains(IDs(classifications.GetOrderedByName()), solved.ID);
            OriginRepository origins = Container.Resolve<OriginRepository>();
            CollectionAssert.AreEqual(new[] { phone.ID }, IDs(origins.GetByFilter(Filter("tag", tag))));
            CollectionAssert.AreEqual(new[] { fax.ID }, IDs(origins.GetDeletedByFilter(Filter("tag", tag))));
            // Ordering by name leaves out the soft-deleted origin, as it does for categories.
            CollectionAssert.DoesNotContain(IDs(origins.GetOrderedByName()), fax.ID);
        }

        [Test]
        public void OriginNameIsRequiredShortAndUnique()
        {
            Origin mail = Save(NewNamed<Origin>(Unique("Mail")));

            // An empty name is reported as missing. A name of 256 characters exceeds the limit of
            // 255 passed to the message. A duplicate of a live origin yields exactly one error,
            // PropertyAlreadyExist, and nothing else.
            CollectionAssert.Contains(Errors(NewNamed<Origin>("")), Message(CommonValidationLabels.PropertyMustBeSpecified, "Origin name"));
            CollectionAssert.Contains(Errors(NewNamed<Origin>(new string('o', 256))), Message(CommonValidationLabels.PropertyMustNotExceed, "Origin name", 255u));
            CollectionAssert.AreEqual(new[] { Message(CommonValidationLabels.PropertyAlreadyExist, "Origin name") }, Errors(NewNamed<Origin>(mail.Name)));
            CollectionAssert.IsEmpty(Errors(mail));
        }

        [Test]
        public void CountryRegionIsFoundByItsExactName()
        {
            // A second region with the same name can be saved. GetByName still returns the first
            // one's ID.
            CountryRegion region = Save(NewNamed<CountryRegion>(Unique("Wales")));
            Save(NewNamed<CountryRegion>(region.Name));

            CountryRegionRepository repository = Container.Resolve<CountryRegionRepository>();
            Assert.AreEqual(region.ID, repository.GetByName(region.Name).ID);
            // The name contains lowercase letters, so its uppercase form differs. The null result
            // shows the lookup is case-sensitive.
            Assert.IsNull(repository.GetByName(region.Name.ToUpperInvariant()));
        }

        [Test]
        public void LanguagesAreFoundByNameAndEnglishIsTheDefault()
        {
            LanguageRepository repository = Container.Resolve<LanguageRepository>();
            // GetEnglish, GetByName and the identity configuration's DefaultLanguage must hand
            // back the very same instance, not just equal values.
            Language english = repository.GetEnglish();
            Assert.AreEqual("English (International)", english.Name);
            Assert.AreSame(english, repository.GetByName("English (International)"));
            Assert.AreSame(english, Container.Resolve<IdentityModuleConfiguration>().DefaultLanguage);

            // A new language with a fresh name validates clean. After a restart it reads back with
            // LanguageType.CustomLanguage and is listed by GetAllLanguages.
            Language language = NewNamed<Language>(Unique("Klingon"));
            CollectionAssert.IsEmpty(Errors(language));
            Save(language);
            UnitOfWork.Restart();
            Language stored = (Language) Container.Resolve<LanguageRepository>().GetByName(language.Name);
            Assert.AreEqual(LanguageType.CustomLanguage, stored.LanguageType);
            CollectionAssert.Contains(IDs(Container.Resolve<LanguageRepository>().GetAllLanguages()), stored.ID);
        }

        [Test]
        public void LanguageNeedsAShortUniqueNameAndTheDefaultStays()
        {
            LanguageRepository repository = Container.Resolve<LanguageRepository>();
            // Each case yields exactly one message: null name, 256 characters (over 255), and the
            // default language's name, which is already taken.
            CollectionAssert.AreEqual(new[] { Message(LanguageValidationLabels.LanguageNameIsRequired) }, Errors(NewNamed<Language>(null)));
            CollectionAssert.AreEqual(new[] { Message(CommonValidationLabels.PropertyMustNotExceed, "Language name", 255) },
                                      Errors(NewNamed<Language>(new string('l', 256))));
            CollectionAssert.AreEqual(new[] { Message(LanguageValidationLabels.LanguageWithSameNameAlreadyExists) },
                                      Errors(NewNamed<Language>("English (International)")));

            // Marking a non-default language deleted passes validation; only the default language
            // is protected.
            Language other = Save(NewNamed<Language>(Unique("Esperanto")));
            other.Deleted = true;
            CollectionAssert.IsEmpty(Errors(other));
            Language english = repository.GetEnglish();
            // The default language is changed in the session only to validate it. The finally
            // block restarts the unit of work even when the assertion fails, so the altered
            // instance is not carried on in this session.
            english.Deleted = true;
            try
            {
                CollectionAssert.AreEqual(new[] { Message(LanguageValidationLabels.DefaultLanguageCannotBeDeleted) }, Errors(english));
            }
            finally
            {
                UnitOfWork.Restart();
            }
        }

        [Test]
        public void ItemsOwnerInfoAndWidgetsAreStoredAndReadBack()
        {
            // The widget comes from the container by object name instead of CreateEntity. Its
            // placeholder value is read back after the restart.
            Item item = Save(NewNamed<Item>(Unique("Laptop")));
            OwnerInfo owner = NewNamed<OwnerInfo>(Unique("Owner"));
            owner.Email = "owner@example.org";
            owner.CreatedOn = new DateTime(2020, 3, 1, 12, 0, 0);
            Save(owner);
            Widget widget = (Widget) Container.GetObjectByName("HelpDesk.Widget");
            widget.PlaceHolderName = "left";
            widget.PlaceHolderValue = "recent incidents";
            Save(widget);

            UnitOfWork.Restart();
            Assert.AreEqual(item.ID, ((Item) Container.Resolve<ItemRepository>().GetByName(item.Name)).ID);
            OwnerInfo storedOwner = Container.Resolve<OwnerInfoRepository>().GetByID(owner.ID);
            Assert.AreEqual("owner@example.org", storedOwner.Email);
            // CreatedOn has to survive the round trip unchanged, down to the time of day.
            Assert.AreEqual(owner.CreatedOn, storedOwner.CreatedOn);
            Assert.AreEqual("recent incidents", Container.Resolve<WidgetRepository>().GetByID(widget.ID).PlaceHolderValue);
        }

        [Test]
        public void AttachmentIsFoundByItsGuid()
        {
            Attachment attachment = Container.CreateEntity<Attachment>();
            attachment.Name = "screen.png";
            // Length is set by hand to the number of bytes in Data, 4 here.
            attachment.Data = new byte[] { 137, 80, 78, 71 };
            attachment.Length = 4;
            attachment.ReceivedOn = new DateTime(2021, 5, 4, 10, 30, 0);
            Save(attachment);

            UnitOfWork.Restart();
            AttachmentRepository repository = Container.Resolve<AttachmentRepository>();
            // GetByGuid finds the saved attachment in a new session, and its bytes match element
            // by element. A freshly generated GUID that no attachment has returns null.
            Attachment stored = repository.GetByGuid(attachment.GUID);
            Assert.AreEqual(attachment.ID, stored.ID);
            CollectionAssert.AreEqual(attachment.Data, stored.Data);
            Assert.IsNull(repository.GetByGuid(Guid.NewGuid()));
        }
    }
}
