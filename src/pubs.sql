CREATE TABLE authors (au_id TEXT PRIMARY KEY, au_lname TEXT NOT NULL, au_fname TEXT NOT NULL, state TEXT);
INSERT INTO authors VALUES
    ('101-11-1001', 'Hale', 'Nora', 'CA'),
    ('102-22-1002', 'Okafor', 'Ben', 'CA'),
    ('103-33-1003', 'Lind', 'Maja', 'CA'),
    ('104-44-1004', 'Ruiz', 'Tomas', 'UT');
CREATE TABLE titles (title_id TEXT PRIMARY KEY, title TEXT NOT NULL);
INSERT INTO titles VALUES
    ('BU1001', 'Budgets for Beginners'),
    ('PC2002', 'Waiting on Servers');
