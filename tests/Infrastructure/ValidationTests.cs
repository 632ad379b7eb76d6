/*
 * Checks entity validation: a test entity registers constraints in its constructor, and
 * ValidateForCheckin runs them and returns a result whose errors keep the order of registration.
 * Single constraints and specifications are also tested alone for trimming, length limits, blank
 * values, deleted entities and inversion.
 */
using System.Linq;
using NUnit.Framework;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Localization;

namespace Renridor.ServiceDesk.Tests.Infrastructure
{
    [TestFixture]
    public class ValidationTests
    {
        /// <summary>
        /// Registers four constraints in the order their violations are expected: name, email
        /// format, email length, then not deleted.
        /// </summary>
        private class Contact : EntityBase
        {
            public string Name;
            public string Email;

            public Contact()
            {
                EntityConstraints.Add(new PropertyNameMustBeValid(() => Name));
                EntityConstraints.Add(new PropertyConstraint<string>(() => Email, new ValidEmailSpecification(true),
                    new ConstraintViolation(CommonValidationLabels.EMailIsNotValid)));
                EntityConstraints.Add(new PropertyConstraint<string>(() => Email, new MaxStringLengthSpecification(10),
                    new ConstraintViolation(CommonValidationLabels.PropertyMustNotExceed, "E-mail", 10)));
                // The constraint is given the entity itself so that it can check whether the
                // entity has been deleted.
                EntityConstraints.Add(new CannotBeDeletedConstraint(this, new ConstraintViolation(CommonValidationLabels.CannotSaveOrDeleteDeletedEntity)));
            }
        }

        [Test]
        public void ValidateForCheckinCollectsEveryViolationInOrder()
        {
            // A name that is blank after trimming and a 17-character address without an @ break
            // three constraints at once.
            var contact = new Contact { Name = "  ", Email = "nobody-at-example" };

            ValidationResult result = contact.ValidateForCheckin();

            Assert.IsFalse(result.IsValid);
            CollectionAssert.AreEqual(
                new[] { "Name must be specified.", "You have entered invalid email address.", "E-mail must not exceed 10 characters." },
                result.Errors.Select(e => e.ToString()).ToArray());
            // FormMessageFromErrors joins the messages with single spaces.
            Assert.AreEqual("Name must be specified. You have entered invalid email address. E-mail must not exceed 10 characters.",
                result.FormMessageFromErrors());
        }

        [Test]
        public void ValidEntityPassesAndDeletedEntityIsRefused()
        {
            var contact = new Contact { Name = "Ann", Email = "a@b.org" };
            Assert.IsTrue(contact.ValidateForCheckin().IsValid);

            ((IInstrumentableEntity) contact).MarkDeleted();

            // Name and email are still valid, so only the deleted-entity constraint fails.
            ValidationResult result = contact.ValidateForCheckin();
            Assert.AreEqual(1, result.Errors.Count);
            Assert.AreEqual("You cannot save or delete already deleted entity.", result.Errors[0].ToString());
        }

        [Test]
        public void NameLongerThan255CharactersAfterTrimmingIsRefused()
        {
            // The limit applies after trimming: 255 letters wrapped in spaces pass, while 256
            // letters fail.
            Assert.AreEqual(ConstraintViolation.NotViolated, new PropertyNameMustBeValid(() => " " + new string('n', 255) + " ").GetViolation());
            Assert.AreEqual("Name must not exceed 255 characters.", new PropertyNameMustBeValid(() => new string('n', 256)).GetViolation().ToString());
            // PropertyMustBeValidString takes the display name and the limit; a null value gives
            // the must-be-specified message.
            Assert.AreEqual("Title must not exceed 20 characters.", new PropertyMustBeValidString(() => new string('t', 21), "Title", 20).GetViolation().ToString());
            Assert.AreEqual("Title must be specified.", new PropertyMustBeValidString(() => null, "Title", 20).GetViolation().ToString());
        }

        [Test]
        public void NotEmptyConstraintRefusesNullAndBlankText()
        {
            var violation = new ConstraintViolation(CommonValidationLabels.NoIncidentTemplateSpecified);
            // The constraint returns the very violation it was given, so AreSame holds. Null and
            // whitespace-only text violate it, and a non-string object counts as not empty.
            Assert.AreSame(violation, new PropertyNotEmptyConstraint(() => null, violation).GetViolation());
            Assert.AreSame(violation, new PropertyNotEmptyConstraint(() => " ", violation).GetViolation());
            Assert.AreSame(ConstraintViolation.NotViolated, new PropertyNotEmptyConstraint(() => new object(), violation).GetViolation());
        }

        [Test]
        public void InvertedSpecificationNegates()
        {
            // Inverted is satisfied exactly when the original is not, so four characters pass it
            // against a limit of three.
            Specification<string> maxThree = new MaxStringLengthSpecification(3);
            Assert.IsTrue(maxThree.IsSatisfiedBy("abc"));
            Assert.IsTrue(maxThree.Inverted.IsSatisfiedBy("abcd"));
            Assert.IsFalse(new ValidEmailSpecification(false).IsSatisfiedBy(null));
            Assert.IsFalse(new ValidEmailSpecification(true).IsSatisfiedBy("a@"));
        }
    }
}
