-- Stand-in for the sample metadata of a fresh Welririx install: product families, their tables, snippets.
INSERT INTO METADATA.PRODUCTFAMILY (NAME, OWNER, SYSTEMLICENSENAME) VALUES
	('Building', 'Welririx', 'Building Permits'),
	('Building.Inspection', 'Welririx', 'Building Permits'),
	('Building.Review', 'Welririx', 'Building Permits'),
	('CDR', 'Welririx', 'Community Development'),
	('CDR.Building', 'Welririx', 'Community Development'),
	('Core', 'Welririx', 'Core'),
	('Custom', 'Valmont', 'Core');

INSERT INTO METADATA.DBTABLE (PRODFAMILYKEY, COMMONID) VALUES
	(1, 'Permit'), (1, 'Contractor'), (1, 'Application'),
	(2, 'InspectionRequest'),
	(5, 'BuildingApplication'),
	(6, 'EventHandler'), (6, 'WelririxEvent'),
	(7, 'FeeSchedule');

INSERT INTO CORE.SNIPPETCATEGORY (NAME, PRODUCTFAMILY) VALUES
	('Results', NULL),
	('Dates', NULL),
	('Building', 'Welririx.CDR');

INSERT INTO CORE.SNIPPET (CATEGORYKEY, NAME, CODE) VALUES
	(1, 'Return success', 'Return Result.Success'),
	(1, 'Return an error', 'Return New Result(1, ResultSeverity.Error, "Not allowed")'),
	(2, 'Today', 'Dim dToday As DateTime = DateTime.Today'),
	(2, 'Add days', 'Dim dDue As DateTime = DateTime.Today.AddDays(30)'),
	(3, 'Check status', 'If sStatus = "" Then Return New Result(1, ResultSeverity.Error, "No status")');
