SELECT Id, Name, City, Balance FROM Customer ORDER BY Id;
